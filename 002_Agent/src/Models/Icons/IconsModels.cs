/*
 * Icon search result: the matched icons with name and category, a separately set Total, and the
 * query echoed back.
 */
namespace Agent.Models.Icons;

public class IconResponse
{
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
}

public class IconSearchResponse
{
    public List<IconResponse> Icons { get; set; } = new();
    public int Total { get; set; }
    public string Query { get; set; } = string.Empty;
}
