/*
 * Exposes an authorized icon search that passes the query, page size (default 96) and offset to
 * IconsService, and wraps the returned total and page of icons in an IconSearchResponse, echoing
 * the query with null turned into an empty string.
 */
using Agent.Models.Icons;
using Agent.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

[ApiController]
[Authorize]
[Route("api/icons")]
public class IconsController : ControllerBase
{
    private IconsService _iconsService;

    public IconsController(IconsService icons)
    {
        _iconsService = icons;
    }

    [HttpGet("search")]
    public IActionResult Search(
        [FromQuery] string q = "",
        [FromQuery] int limit = 96,
        [FromQuery] int offset = 0)
    {
        var (total, items) = _iconsService.Search(q, limit, offset);
        return Ok(new IconSearchResponse { Query = q ?? string.Empty, Total = total, Icons = items });
    }
}
