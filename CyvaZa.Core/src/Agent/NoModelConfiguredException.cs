namespace CyvaZa.Core.Agent;

/// <summary>
/// Thrown by services that call the model when no provider/model has been configured yet,
/// so callers can discriminate "not configured" from real errors.
/// </summary>
public sealed class NoModelConfiguredException : InvalidOperationException
{
    /// <summary>
    /// The message points the user to /model, the way to configure a model.
    /// </summary>
    public NoModelConfiguredException()
        : base("No model is configured. Run /model to choose one.") { }
}
