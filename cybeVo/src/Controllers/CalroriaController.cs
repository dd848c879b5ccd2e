/*
 * Gives each signing-tool command its own POST action and funnels them all into RelayAsync.
 * RelayAsync wraps the bound model in a CalroriaRequest with the fixed tab "restAPI" and an info
 * string, and serializes it to JSON. It sends that JSON through the shared CalroriaService to the
 * executable named by GetCalroriaExecutableName. If a transform was passed, it applies it to the
 * raw reply, then has AddTabToResponseJson add the info before returning the reply as UTF-8 JSON.
 * Most actions forward the caller's own Info. SetDedicateConfig generates a fresh random info, and
 * FindCertificate is the only action that passes a transform.
 */
using System.Text.Json;
using cybeVo.Services;
using cybeVo.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using static cybeVo.Program;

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

    /// <summary>
    /// The only action that passes a transform. The reply's base64 "Result" field is decoded as
    /// UTF-16LE text before the tab is added. A reply that is not a JSON object is returned
    /// untouched.
    /// </summary>
    [HttpPost("FindCertificate")]
    [Tags("Certificates")]
    public Task<IActionResult> FindCertificate(FindCertificateMessage message, CancellationToken cancellationToken) =>
        RelayAsync("FindCertificate", message, message.Info, cancellationToken, FindCertificateResultToUnicode);

    /// <summary>
    /// The first argument to RelayAsync is the command the tool reads, not the route. Each action
    /// writes the two as separate literals, so changing one does not change the other.
    /// </summary>
    [HttpPost("SelectCertificateByThumbprint")]
    [Tags("Certificates")]
    public Task<IActionResult> SelectCertificateByThumbprint(SelectCertificateByThumbprintMessage message, CancellationToken cancellationToken) =>
        RelayAsync("SelectCertificateByThumbprint", message, message.Info, cancellationToken);

    [HttpPost("SelectCertificateFromFileBySubject")]
    [Tags("Certificates")]
    public Task<IActionResult> SelectCertificateFromFileBySubject(SelectCertificateFromFileBySubjectMessage message, CancellationToken cancellationToken) =>
        RelayAsync("SelectCertificateFromFileBySubject", message, message.Info, cancellationToken);

    [HttpPost("SelectCertificateFromFileByUI")]
    [Tags("Certificates")]
    public Task<IActionResult> SelectCertificateFromFileByUI(SelectCertificateFromFileByUIMessage message, CancellationToken cancellationToken) =>
        RelayAsync("SelectCertificateFromFileByUI", message, message.Info, cancellationToken);

    [HttpPost("SelectCertificateFromTokenBySubject")]
    [Tags("Certificates")]
    public Task<IActionResult> SelectCertificateFromTokenBySubject(SelectCertificateFromTokenBySubjectMessage message, CancellationToken cancellationToken) =>
        RelayAsync("SelectCertificateFromTokenBySubject", message, message.Info, cancellationToken);

    [HttpPost("SelectCertificateFromTokenByUI")]
    [Tags("Certificates")]
    public Task<IActionResult> SelectCertificateFromTokenByUI(SelectCertificateFromTokenByUIMessage message, CancellationToken cancellationToken) =>
        RelayAsync("SelectCertificateFromTokenByUI", message, message.Info, cancellationToken);

    [HttpPost("SelectCertificateFromWindowsBySubject")]
    [Tags("Certificates")]
    public Task<IActionResult> SelectCertificateFromWindowsBySubject(SelectCertificateFromWindowsBySubjectMessage message, CancellationToken cancellationToken) =>
        RelayAsync("SelectCertificateFromWindowsBySubject", message, message.Info, cancellationToken);

    [HttpPost("SelectCertificateFromWindowsByUI")]
    [Tags("Certificates")]
    public Task<IActionResult> SelectCertificateFromWindowsByUI(SelectCertificateFromWindowsByUIMessage message, CancellationToken cancellationToken) =>
        RelayAsync("SelectCertificateFromWindowsByUI", message, message.Info, cancellationToken);

    [HttpPost("GenerateKeyPairAndCertificateRequest")]
    [Tags("Certificates")]
    public Task<IActionResult> GenerateKeyPairAndCertificateRequest(GenerateKeyPairAndCertificateRequestMessage message, CancellationToken cancellationToken) =>
        RelayAsync("GenerateKeyPairAndCertificateRequest", message, message.Info, cancellationToken);

    [HttpPost("GenerateKeyPairAndCertificateRequestOnSelectedCertificate")]
    [Tags("Certificates")]
    public Task<IActionResult> GenerateKeyPairAndCertificateRequestOnSelectedCertificate(GenerateKeyPairAndCertificateRequestOnSelectedCertificateMessage message, CancellationToken cancellationToken) =>
        RelayAsync("GenerateKeyPairAndCertificateRequestOnSelectedCertificate", message, message.Info, cancellationToken);

    [HttpPost("ImportIssuedCertificate")]
    [Tags("Certificates")]
    public Task<IActionResult> ImportIssuedCertificate(ImportIssuedCertificateMessage message, CancellationToken cancellationToken) =>
        RelayAsync("ImportIssuedCertificate", message, message.Info, cancellationToken);

    [HttpPost("ImportIssuedCertificateOnSelectedCertificate")]
    [Tags("Certificates")]
    public Task<IActionResult> ImportIssuedCertificateOnSelectedCertificate(ImportIssuedCertificateOnSelectedCertificateMessage message, CancellationToken cancellationToken) =>
        RelayAsync("ImportIssuedCertificateOnSelectedCertificate", message, message.Info, cancellationToken);

    /// <summary>
    /// The Cryptography actions relay the model as the request data and leave the reply
    /// untransformed. Any decoding of their results is left to the caller.
    /// </summary>
    [HttpPost("CmsSignWithAttributes")]
    [Tags("Cryptography")]
    public Task<IActionResult> CmsSignWithAttributes(CmsSignWithAttributesMessage message, CancellationToken cancellationToken) =>
        RelayAsync("CmsSignWithAttributes", message, message.Info, cancellationToken);

    [HttpPost("CmsDecrypt")]
    [Tags("Cryptography")]
    public Task<IActionResult> CmsDecrypt(CmsDecryptMessage message, CancellationToken cancellationToken) =>
        RelayAsync("CmsDecrypt", message, message.Info, cancellationToken);

    [HttpPost("Decrypt")]
    [Tags("Cryptography")]
    public Task<IActionResult> Decrypt(DecryptMessage message, CancellationToken cancellationToken) =>
        RelayAsync("Decrypt", message, message.Info, cancellationToken);

    /// <summary>
    /// Each NID action sends its own command-specific model. Only the properties that model
    /// declares appear in the request's data.
    /// </summary>
    [HttpPost("NIDAuthenticateByFinger")]
    [Tags("NID")]
    public Task<IActionResult> NIDAuthenticateByFinger(NIDAuthenticateByFingerMessage message, CancellationToken cancellationToken) =>
        RelayAsync("NIDAuthenticateByFinger", message, message.Info, cancellationToken);

    [HttpPost("NIDAuthenticateByFingerUI")]
    [Tags("NID")]
    public Task<IActionResult> NIDAuthenticateByFingerUI(NIDAuthenticateByFingerUIMessage message, CancellationToken cancellationToken) =>
        RelayAsync("NIDAuthenticateByFingerUI", message, message.Info, cancellationToken);

    [HttpPost("NIDAuthenticateByPIN")]
    [Tags("NID")]
    public Task<IActionResult> NIDAuthenticateByPIN(NIDAuthenticateByPINMessage message, CancellationToken cancellationToken) =>
        RelayAsync("NIDAuthenticateByPIN", message, message.Info, cancellationToken);

    [HttpPost("NIDChangePIN")]
    [Tags("NID")]
    public Task<IActionResult> NIDChangePIN(NIDChangePINMessage message, CancellationToken cancellationToken) =>
        RelayAsync("NIDChangePIN", message, message.Info, cancellationToken);

    [HttpPost("NIDGetFingerIndex")]
    [Tags("NID")]
    public Task<IActionResult> NIDGetFingerIndex(NIDGetFingerIndexMessage message, CancellationToken cancellationToken) =>
        RelayAsync("NIDGetFingerIndex", message, message.Info, cancellationToken);

    [HttpPost("NIDUnblockPIN")]
    [Tags("NID")]
    public Task<IActionResult> NIDUnblockPIN(NIDUnblockPINMessage message, CancellationToken cancellationToken) =>
        RelayAsync("NIDUnblockPIN", message, message.Info, cancellationToken);

    [HttpPost("CaptureFingerPrint")]
    [Tags("NID")]
    public Task<IActionResult> CaptureFingerPrint(CaptureFingerPrintMessage message, CancellationToken cancellationToken) =>
        RelayAsync("CaptureFingerPrint", message, message.Info, cancellationToken);

    [HttpPost("ReadCustomField")]
    [Tags("NID")]
    public Task<IActionResult> ReadCustomField(ReadCustomFieldMessage message, CancellationToken cancellationToken) =>
        RelayAsync("ReadCustomField", message, message.Info, cancellationToken);

    [HttpPost("SetIDinCard")]
    [Tags("NID")]
    public Task<IActionResult> SetIDinCard(SetIDinCardMessage message, CancellationToken cancellationToken) =>
        RelayAsync("SetIDinCard", message, message.Info, cancellationToken);

    [HttpPost("SetIDinCardIndexForIssuance")]
    [Tags("NID")]
    public Task<IActionResult> SetIDinCardIndexForIssuance(SetIDinCardIndexForIssuanceMessage message, CancellationToken cancellationToken) =>
        RelayAsync("SetIDinCardIndexForIssuance", message, message.Info, cancellationToken);

    [HttpPost("SetPINGuide")]
    [Tags("NID")]
    public Task<IActionResult> SetPINGuide(SetPINGuideMessage message, CancellationToken cancellationToken) =>
        RelayAsync("SetPINGuide", message, message.Info, cancellationToken);

    /// <summary>
    /// This action has the same name as the private static Base64ToUnicode(string?) helper.
    /// Overload resolution separates them by parameter type. This one asks the tool to convert
    /// rather than decoding locally.
    /// </summary>
    [HttpPost("Base64ToUnicode")]
    [Tags("Conversion")]
    public Task<IActionResult> Base64ToUnicode(Base64ToUnicodeMessage message, CancellationToken cancellationToken) =>
        RelayAsync("Base64ToUnicode", message, message.Info, cancellationToken);

    [HttpPost("UnicodeToBase64")]
    [Tags("Conversion")]
    public Task<IActionResult> UnicodeToBase64(UnicodeToBase64Message message, CancellationToken cancellationToken) =>
        RelayAsync("UnicodeToBase64", message, message.Info, cancellationToken);

    /// <summary>
    /// The model's info is not used here; a new 16-character random string is generated per call,
    /// as SetConfig does. That value is both sent as the request's info and given to
    /// AddTabToResponseJson, so the reply's tab is always the generated value.
    /// </summary>
    [HttpPost("SetDedicateConfig")]
    [Tags("Configuration")]
    public Task<IActionResult> SetDedicateConfig(SetDedicateConfigMessage message, CancellationToken cancellationToken) =>
        RelayAsync("SetDedicateConfig", message, GenerateRandomString(16), cancellationToken);

    /// <summary>
    /// Binds the general IncomingMessage rather than a command-specific model. Because
    /// serialization uses the declared generic type, only IncomingMessage's own properties are sent
    /// as data.
    /// </summary>
    [HttpPost("CalroriaIsAlive")]
    [Tags("Session")]
    public Task<IActionResult> CalroriaIsAlive(IncomingMessage message, CancellationToken cancellationToken) =>
        RelayAsync("CalroriaIsAlive", message, message.Info, cancellationToken);

    [HttpPost("GetVersion")]
    [Tags("Session")]
    public Task<IActionResult> GetVersion(GetVersionMessage message, CancellationToken cancellationToken) =>
        RelayAsync("GetVersion", message, message.Info, cancellationToken);

    /// <summary>
    /// Sends the model as the data of its command under the given info, as SetConfig does, and returns
    /// the tool's reply with that info as its tab.
    /// </summary>
    private async Task<IActionResult> RelayAsync<TModel>(
        string command,
        TModel message,
        string info,
        CancellationToken cancellationToken,
        Func<string, string>? transformResponse = null)
    {
        // The tab is always "restAPI", and the info goes in the separate info field. TModel
        // becomes the data type, so the model is sent as is, with no intermediate object.
        var request = new CalroriaRequest<string, TModel, string, string>(command, message, "restAPI", info);
        // Serializes with the default options and no naming policy. The model's property names are
        // written as declared unless the model carries its own attribute names.
        string requestJson = JsonSerializer.Serialize(request);
        // The request's cancellation token is passed on, so an aborted HTTP request can also
        // cancel the wait for the tool's reply.
        string response = await _calroriaService.SendRawAsync(requestJson, GetCalroriaExecutableName(), cancellationToken);
        // The transform runs on the raw reply before the tab is added. For FindCertificate, the
        // re-serialized JSON object is therefore what AddTabToResponseJson receives.
        if (transformResponse != null)
            response = transformResponse(response);

        // Passing the same info that went into the request lets a caller match this reply to its
        // call. The content type marks the body as UTF-8 JSON, as SetConfig does.
        return Content(AddTabToResponseJson(response, info), "application/json; charset=utf-8");
    }
}
