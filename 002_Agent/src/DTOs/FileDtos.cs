namespace Agent.DTOs;

/// <summary>
/// One file or folder; Path is relative to the repo root with '/' separators.
/// </summary>
public class FileItemDto
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    /// <summary>"file" or "directory".</summary>
    public string Type { get; set; } = "file";
    public long? Size { get; set; }
    public DateTime LastModified { get; set; }
}

/// <summary>
/// The entries of one folder, folders first, each group sorted by name.
/// </summary>
public class FileListResponseDto
{
    public string Path { get; set; } = string.Empty;
    public List<FileItemDto> Items { get; set; } = new();
}

public class FileTreeNodeDto : FileItemDto
{
    /// <summary>Null for files.</summary>
    public List<FileTreeNodeDto>? Children { get; set; }
}

/// <summary>
/// The folder at Path and everything below it that .gitignore does not exclude.
/// </summary>
public class FileTreeResponseDto
{
    public string Path { get; set; } = string.Empty;
    public List<FileTreeNodeDto> Children { get; set; } = new();
}

public class FileOperationResponseDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public int TokenCount { get; set; }
}

public class CreateFolderRequestDto
{
    public string ParentPath { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public class RenameItemRequestDto
{
    public string OldPath { get; set; } = string.Empty;
    public string NewName { get; set; } = string.Empty;
}

public class MoveItemRequestDto
{
    public string OldPath { get; set; } = string.Empty;
    public string NewPath { get; set; } = string.Empty;
}

public class CopyItemRequestDto
{
    public string OldPath { get; set; } = string.Empty;
    public string NewPath { get; set; } = string.Empty;
}

public class SaveFileRequestDto
{
    public string Path { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}
