/*
 * Exercises three static helpers without a server: the Markdown to HTML converter, the message
 * splitter and the group trigger check. The splitting tests measure each part after conversion, so
 * the limit bounds the HTML length. Trigger tests build Message objects by hand, entities
 * included, and pass the bot's lowercase username and user id 77.
 */
using Agent.Models;
using Agent.Services.Telegram;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Xunit;

namespace Agent.Tests.Telegram;

/// <summary>The Markdown to Telegram HTML conversion, message splitting and group trigger rules.</summary>
public class TelegramRulesTests
{
    [Fact]
    public void Markdown_becomes_telegram_html_with_code_and_links_left_verbatim()
    {
        // Asterisks inside code and inside the link URL stay literal, the link title "t" is
        // dropped, and bare angle brackets and ampersands are escaped.
        Assert.Equal(
            "<b>b</b> <i>i</i> <code>a*b*c</code> <a href=\"http://h/x*y*\">l <b>k</b></a> &lt;tag&gt; &amp; <s>s</s> <tg-spoiler>p</tg-spoiler>",
            TelegramMarkdownConverter.ToTelegramHtml("**b** *i* `a*b*c` [l **k**](http://h/x*y* \"t\") <tag> & ~~s~~ ||p||"));
        // A heading becomes a bold line, and consecutive quoted lines merge into one blockquote.
        Assert.Equal("<b>Title</b>\n<blockquote>one\n<i>two</i></blockquote>\nend",
            TelegramMarkdownConverter.ToTelegramHtml("## Title\n> one\n> *two*\nend"));
        // A fence labelled "c#" yields the class language-c; inside the code, < is escaped while
        // ** stays literal.
        Assert.Equal("<pre><code class=\"language-c\">if (a &lt; b) **x**;</code></pre>\nafter",
            TelegramMarkdownConverter.ToTelegramHtml("```c#\nif (a < b) **x**;\n```\nafter"));
        // An unclosed fence takes the rest of the text.
        Assert.Equal("<pre><code>x\ny</code></pre>", TelegramMarkdownConverter.ToTelegramHtml("```\nx\ny"));
    }

    [Fact]
    public void Underscores_inside_a_name_are_kept_and_only_a_wrapped_word_is_italic()
    {
        Assert.Equal("open my_test_file.py and <i>this</i>", TelegramMarkdownConverter.ToTelegramHtml("open my_test_file.py and _this_"));
    }

    [Fact]
    public void Splitting_keeps_every_part_under_the_limit_and_reopens_an_open_code_fence()
    {
        // The 30-line code block alone exceeds 300 characters, so a split has to fall inside the
        // fence.
        var lines = Enumerable.Range(0, 40).Select(i => $"line {i} with **bold** text");
        var markdown = "intro\n```py\n" + string.Join("\n", Enumerable.Range(0, 30).Select(i => $"print({i}) # <{i}>")) + "\n```\n" + string.Join("\n", lines);

        var parts = TelegramMessageSplitter.Split(markdown, 300);

        Assert.True(parts.Count > 3);
        Assert.All(parts, p => Assert.True(TelegramMarkdownConverter.ToTelegramHtml(p).Length <= 300));
        var continued = parts.Skip(1).First(p => p.Contains("print("));
        // A part that continues the block reopens the fence with its language, so it still renders
        // as code.
        Assert.StartsWith("```py\n", continued);
        // With fence and empty lines removed, the content lines come out complete and in order, so
        // nothing is lost or repeated.
        Assert.Equal(markdown.Split('\n').Where(l => !l.StartsWith("```")), string.Join("\n", parts).Split('\n').Where(l => !l.StartsWith("```") && l.Length > 0));
        Assert.Empty(TelegramMessageSplitter.Split("", 300));
    }

    [Fact]
    public void An_oversized_line_is_cut_at_words_then_inside_a_word_without_breaking_a_surrogate_pair()
    {
        // Each "ab😀" is four UTF-16 units (the emoji takes two), so the word is 160 units with no
        // space to cut at.
        var word = string.Concat(Enumerable.Repeat("ab😀", 40));
        var parts = TelegramMessageSplitter.Split("short words here " + word, 50);

        Assert.Equal("short words here", parts[0]);
        Assert.All(parts, p => Assert.True(TelegramMarkdownConverter.ToTelegramHtml(p).Length <= 50));
        // No part ends on a high surrogate, so each emoji stays whole.
        Assert.All(parts, p => Assert.False(char.IsHighSurrogate(p[^1])));
        Assert.Equal(word, string.Concat(parts.Skip(1)));
    }

    /// <summary>
    /// Entities stay null when none are given, like a Telegram message without them.
    /// </summary>
    private static Message Group(string text, params MessageEntity[] entities) =>
        new() { Text = text, Entities = entities.Length > 0 ? entities : null, Chat = new Chat { Id = -5, Type = ChatType.Supergroup } };

    private static TelegramTagConfig Tag(bool caseSensitive = false, bool matchUsername = true) =>
        new() { Enabled = true, Nicknames = ["Agent"], CaseSensitive = caseSensitive, MatchBotUsername = matchUsername };

    [Fact]
    public void A_group_message_triggers_on_a_mention_of_the_bot_and_gives_the_rest()
    {
        // The entity covers "@My_Bot" at offset 3, length 7; it matches "my_bot" despite the case,
        // and removing it from "hi @My_Bot new  Sprint 2" leaves "hi  new  Sprint 2".
        var mention = Group("hi @My_Bot new  Sprint 2", new MessageEntity { Type = MessageEntityType.Mention, Offset = 3, Length = 7 });
        Assert.True(TelegramService.TryExtractTrigger(mention, Tag(), "my_bot", 77, out var rest));
        Assert.Equal("hi  new  Sprint 2", rest);

        var other = Group("@someone help", new MessageEntity { Type = MessageEntityType.Mention, Offset = 0, Length = 8 });
        Assert.False(TelegramService.TryExtractTrigger(other, Tag(), "my_bot", 77, out _));

        // A text mention triggers through its user id matching 77, though its text is not the
        // bot's name; the leading "Bot" is removed, leaving "stop".
        var textMention = Group("Bot stop", new MessageEntity { Type = MessageEntityType.TextMention, Offset = 0, Length = 3, User = new User { Id = 77 } });
        Assert.True(TelegramService.TryExtractTrigger(textMention, Tag(), "my_bot", 77, out rest));
        Assert.Equal("stop", rest);

        // A disabled tag config triggers on nothing.
        Assert.False(TelegramService.TryExtractTrigger(mention, new TelegramTagConfig { Enabled = false }, "my_bot", 77, out _));
    }

    [Fact]
    public void A_photo_caption_mentioning_the_bot_in_its_middle_triggers()
    {
        var photo = new Message
        {
            Caption = "look at @My_Bot this",
            CaptionEntities = [new MessageEntity { Type = MessageEntityType.Mention, Offset = 8, Length = 7 }],
            Chat = new Chat { Id = -5, Type = ChatType.Supergroup }
        };
        // Caption entities are read as well, and the mention is removed from the middle.
        Assert.True(TelegramService.TryExtractTrigger(photo, Tag(), "my_bot", 77, out var rest));
        Assert.Equal("look at  this", rest);
    }

    [Fact]
    public void A_nickname_or_the_bot_name_as_first_word_triggers_by_the_case_and_username_settings()
    {
        // The comma after the nickname is dropped from the rest; the case-sensitive config rejects
        // "agent" but accepts "Agent!".
        Assert.True(TelegramService.TryExtractTrigger(Group("agent, resume 4"), Tag(), "my_bot", 77, out var rest));
        Assert.Equal("resume 4", rest);
        Assert.False(TelegramService.TryExtractTrigger(Group("agent, resume 4"), Tag(caseSensitive: true), "my_bot", 77, out _));
        Assert.True(TelegramService.TryExtractTrigger(Group("Agent! go"), Tag(caseSensitive: true), "my_bot", 77, out _));

        Assert.True(TelegramService.TryExtractTrigger(Group("My_Bot: help"), Tag(), "my_bot", 77, out rest));
        Assert.Equal("help", rest);
        Assert.False(TelegramService.TryExtractTrigger(Group("My_Bot: help"), Tag(matchUsername: false), "my_bot", 77, out _));

        // A nickname that is not the first word does not trigger.
        Assert.False(TelegramService.TryExtractTrigger(Group("tell agent hello"), Tag(), "my_bot", 77, out _));
        var caption = new Message { Caption = "agent look", Chat = new Chat { Id = -5, Type = ChatType.Group } };
        Assert.True(TelegramService.TryExtractTrigger(caption, Tag(), "my_bot", 77, out rest));
        Assert.Equal("look", rest);
    }
}
