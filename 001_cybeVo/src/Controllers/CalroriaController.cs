using cybeVo.Services;
using cybeVo.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Drawing.Imaging;
using System.Windows;

namespace cybeVo.Controllers;

[ApiController]
[Route("calroria")]
[Route("v6/calroria")]
public sealed partial class CalroriaController : ControllerBase
{
    /// <summary>
    /// Both route prefixes map to this one controller, so every action answers under "calroria" and
    /// "v6/calroria" alike.
    /// </summary>
    private readonly CalroriaService _calroriaService;
    private readonly ILogger<CalroriaController> _logger;

    /// <summary>
    /// Both dependencies come from dependency injection.
    /// </summary>
    public CalroriaController(CalroriaService calroriaService, ILogger<CalroriaController> logger)
    {
        _calroriaService = calroriaService;
        _logger = logger;
    }
}
