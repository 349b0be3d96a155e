// NopHost stand-in host: the admin system warnings: the warnings the SystemWarningCreatedEvent's consumers add.
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace NopHost.Controllers;

public class CommonController : Controller
{
    private readonly IEventPublisher _eventPublisher;

    public CommonController(IEventPublisher eventPublisher)
    {
        _eventPublisher = eventPublisher;
    }

    [HttpGet("Admin/Common/Warnings")]
    public async Task<IActionResult> Warnings()
    {
        var warnings = new List<SystemWarningModel>();
        await _eventPublisher.PublishAsync(new SystemWarningCreatedEvent(warnings));

        return View(warnings);
    }
}
