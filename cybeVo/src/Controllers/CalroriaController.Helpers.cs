/*
 * Decodes a JSON response's base64 Result field into UTF-16LE text, and makes random alphanumeric
 * strings.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc;

namespace cybeVo.Controllers;

public sealed partial class CalroriaController : ControllerBase
{
    private static string FindCertificateResultToUnicode(string response)
    {
        try
        {
            var root = JsonNode.Parse(response);
            // Roots that are arrays, scalars or null pass back unchanged.
            if (root is not JsonObject obj)
            {
                return response;
            }

            // A missing Result reads as null, leaving Result set to JSON null.
            var result = (string?)root["Result"];
            obj["Result"] = Base64ToUnicode(result);
            return obj.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        }
        catch (JsonException)
        {
            // Text that is not valid JSON is returned as it came.
            return response;
        }
    }

    /// <summary>
    /// Decodes base64 to UTF-16LE text; null, or text that is not base64, comes back as it was.
    /// </summary>
    private static string? Base64ToUnicode(string? base64)
    {
        if (base64 == null)
            return null;

        try
        {
            return Encoding.Unicode.GetString(Convert.FromBase64String(base64));
        }
        catch (FormatException)
        {
            return base64;
        }
    }

    private static string GenerateRandomString(int length = 16)
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        // Draws each character from these 62 with a cryptographic generator; the default gives 16.
        return RandomNumberGenerator.GetString(chars, length);
    }
}
