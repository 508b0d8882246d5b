using System;
using System.Collections.Generic;

namespace MiniAgent.Core;

/// <summary>
/// 映射后的使用/成本摘要
/// </summary>
internal sealed record MiniAgentMappedUsage
{
    /// <summary>
    /// 输入 token 数
    /// </summary>
    public long InputTokens { get; init; } = 0;

    /// <summary>
    /// 输出 token 数
    /// </summary>
    public long OutputTokens { get; init; } = 0;

    /// <summary>
    /// 输出 token 是否为估算值
    /// </summary>
    public bool OutputEstimated { get; init; } = false;

    /// <summary>
    /// 缓存读取 token 数
    /// </summary>
    public long CacheReadTokens { get; init; } = 0;

    /// <summary>
    /// 缓存写入 token 数
    /// </summary>
    public long CacheWriteTokens { get; init; } = 0;

    /// <summary>
    /// 成本估算值（美元）
    /// </summary>
    public double Cost { get; init; } = 0;
}

/// <summary>
/// 从提供商 SDK 映射后的单一语义消息 — 所有下游处理作用于此类型
/// </summary>
internal sealed record MiniAgentMappedMessage
{
    /// <summary>
    /// 消息类型
    /// </summary>
    public MiniAgentMappedMessageType Type { get; init; }

    /// <summary>
    /// 已完成（累积）文本 — 用于最终输出
    /// </summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// 当有源数据可用时的原始思考文本
    /// </summary>
    public string? Thinking { get; set; }

    /// <summary>
    /// 工具名称
    /// </summary>
    public string? ToolName { get; init; }

    /// <summary>
    /// 工具调用标识
    /// </summary>
    public string? ToolUseId { get; init; }

    /// <summary>
    /// 工具输入参数
    /// </summary>
    public IReadOnlyDictionary<string, object>? ToolInput { get; init; }

    /// <summary>
    /// 是否为错误
    /// </summary>
    public bool IsError { get; init; }

    /// <summary>
    /// 使用信息
    /// </summary>
    public MiniAgentMappedUsage? Usage { get; set; }

    /// <summary>
    /// 处理时间（毫秒）
    /// </summary>
    public int ProcessingTimeMs { get; set; }

    /// <summary>
    /// 时间戳（UTC）
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// 消息的上下文标记
    /// </summary>
    public object? Tag { get; set; }
}
