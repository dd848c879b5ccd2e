namespace cybeVo.Tray;

/// <summary>
/// What the install callback reports back to the update prompt.
/// </summary>
public sealed class CalroriaUpdateInstallResult
{
    public CalroriaUpdateInstallResult(bool success, string? errorMessage = null)
    {
        Success = success;
        ErrorMessage = errorMessage;
    }

    public bool Success { get; }
    public string? ErrorMessage { get; }
}
