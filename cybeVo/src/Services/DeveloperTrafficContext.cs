/*
 * Carries per-request REST traffic data across awaits. The middleware stores a RestTrafficScope in
 * an AsyncLocal, and downstream code fills in its Request property; because the same scope object
 * is shared, that change is visible when the middleware reads it back.
 */
namespace cybeVo.Services
{
    public sealed class RestTrafficScope
    {
        public RestTrafficRequest? Request { get; set; }
    }

    public sealed class RestTrafficRequest
    {
        public RestTrafficRequest(string payload, string? command)
        {
            Payload = payload;
            Command = command;
        }

        public string Payload { get; }
        public string? Command { get; }
    }

    public static class DeveloperTrafficContext
    {
        private static readonly AsyncLocal<RestTrafficScope?> CurrentScope = new();

        public static RestTrafficScope? Current
        {
            get => CurrentScope.Value;
            set => CurrentScope.Value = value;
        }
    }
}
