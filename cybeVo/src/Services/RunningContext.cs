/*
 * Enums for session transport, PKI update stages and product-info registration state.
 */
namespace cybeVo.Services;

public enum CalroriaSessionTransport
{
    Rest,
    WebSocket,
}

public enum PKIUpdateStage
{
    Downloading,
    Validating,
    Installing,
    Completed
}

public enum ProductInfoRegistrationState
{
    Sending,
    Sent,
    Failed,
}
