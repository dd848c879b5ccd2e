/*
 * Exposes a POST SetConfig action that sends a fixed configuration document to an external program
 * and returns its reply. The handler makes a 16-character random string, wraps it with the
 * configuration in a request object, serializes that to JSON, and passes it to the shared service
 * with the executable name. The raw reply and the same random string then go through
 * AddTabToResponseJson. The HTTP request body is never read, so each call sends the same
 * configuration and differs only in the random string.
 */
using cybeVo;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using static cybeVo.Program;

namespace cybeVo.Controllers;

public sealed partial class CalroriaController : ControllerBase
{
    [HttpPost("SetConfig")]
    [Tags("Configuration")]
    public async Task<IActionResult> SetConfig(CancellationToken cancellationToken)
    {
        // Kept in a local because the same value must reach both the outgoing request and
        // AddTabToResponseJson.
        string randomInfo = GenerateRandomString(16);
        // The four string arguments are, in order, the command name, the whole configuration XML
        // as one string, "restAPI" and the random string.
        CalroriaRequest<string, string, string, string> request = new CalroriaRequest<string, string, string, string>("SetConfig", "<Configuration><SupportedSecureCards>Td8sXYhGodrFZjGfdiVHU3+6XButlz11jJal1zcv6xMmM19vWfumZc5ufubJqsikTPfQQuRtG20OmRvn+Wwpxk9hzk4XQoQhBNTlDhEhcOW0A9AxVSJiclgc332ux4hLuEPntdmVlzSRqIKOn4kcomTqwM2koUmdyFCCwVq7Pux92nIEfdeKiI2V9cvtSM7R38JwmJzYrvD9FUyOweqJDhj6BqojSYxeyzk9ICMZHf6KsuP8zSX9UNEuzRoS+PYEroVBEfHb94DerJh/iIJZ5rb34qyiZVy6oqQmTCZFkGW224wry6QN4PBRqKyXQyn39t3v6TvZ8Ij+3Obbe33NczbyG2iHTTy+nsFheB7Z9q4DzeZejuvGJ61nFGuiPQ==|Td8sXYhGodrFZjGfdiVHU3+6XButlz11jJal1zcv6xMmM19vWfumZc5ufubJqsikzt8zlqbCOfZTaxo9M1aiw02ekAVpH8knoqJu6fmmsqp/7JUXW48jA4BTyGi/3U5L8vsGgZ2U5xAXZSXD0IxTGPrcEdRDf+tyS3OPL79pW6Oh/V2F5pV6N7yzxSaYI1fQG/dwcmsbUWgrO0il9A1DtVu2uR1lWS81jutGrm+7aEcTHdjjqJs7pN/kBivm+85HuLhzwFfk1jlAptV/NGQ4Xpf3btl3mrU6+PU6lS4/MpVkg4Stkda0+PDT8mVW2LUSJmcjkmaI2kTxm/FB37vB/pxEjXyqKUgFi9kzWFKxa0YOCmnBm9Nv+k/F17hPdSvfA9M=|Td8sXYhGodrFZjGfdiVHU3+6XButlz11jJal1zcv6xMmM19vWfumZc5ufubJqsikMYLiohnnwUv25n1IERB2zb2oYe76F2B7bzunGNqmMKrfW4CML/z5KrTSAFSWA9w3VBqhDAmI3dCSznziL64Kivkb37zc2DK56b0pYT/rkJVcT6SAYLTMQF122rjOeXFDJFM/PH5iBbB+7QaYobzTCNMzJ104x4ijUTiEsMhgUO4CRfk4Ypd3FQbJ3bataayH/Ar/gevMWxwmAUcg4ycUnbDThh+lpRSK5/1w1XgUDCVJ+h+O6RsXrKm3EKrdJpkVtHq4PugJAiyEubBLCfWfjHLdF5GaBor4RaZY8oTabKRmsLzxwh53yg==|</SupportedSecureCards><SupportedTokens></SupportedTokens><PINEntryPolicy>LOW_SECURE</PINEntryPolicy><PINCachePolicy>NEVER</PINCachePolicy><DefaultCertificate>true</DefaultCertificate><PINWindowTimeout>20</PINWindowTimeout><CACertificate></CACertificate><DedicatedConfig>DEDICATED_CONFIG_PLACEHOLDER</DedicatedConfig><FingerPrintSupport>true</FingerPrintSupport><AutoUpdateSupport>false</AutoUpdateSupport><EnglishForm>true</EnglishForm><SupportedFingerPrintDevices>Suprema|HongdaS580|FutronicFS88|</SupportedFingerPrintDevices><Encryption><EncryptionEnabled>false</EncryptionEnabled><EncryptionKey></EncryptionKey><EncryptionIV></EncryptionIV></Encryption><NId><NIdSupport>false</NIdSupport><NIdVersion>5</NIdVersion><NIdServer></NIdServer><NIdSPID></NIdSPID><NIdNTPAddress>time.windows.com</NIdNTPAddress><NIdSignerCerAddress></NIdSignerCerAddress><NIdIsGSB>false</NIdIsGSB><NIdGSBUserName>1</NIdGSBUserName><NIdGSBPass>1</NIdGSBPass></NId><DS><DSAddress></DSAddress><DSPort>443</DSPort><DSQuery>/signserver/process</DSQuery><DSSSL>true</DSSSL><DSWorkerName>PlainSigner</DSWorkerName></DS><Signature>SIGNATURE_PLACEHOLDER</Signature></Configuration>", "restAPI", randomInfo);
        // Serialized with the System.Text.Json defaults: compact output and no naming policy.
        string requestJson = JsonSerializer.Serialize(request);
        // The action's cancellation token is handed to the service call unchanged, so the caller's
        // cancellation reaches the send.
        string response = await _calroriaService.SendRawAsync(requestJson, GetCalroriaExecutableName(), cancellationToken);
        // Content returns the processed string as written, so the JSON media type and charset are
        // set here explicitly.
        return Content(AddTabToResponseJson(response, randomInfo), "application/json; charset=utf-8");
    }
}
