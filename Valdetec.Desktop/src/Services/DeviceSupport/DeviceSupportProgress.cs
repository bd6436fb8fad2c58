namespace Valdetec.Desktop.Services.DeviceSupport;

/// <summary>Progress emitted by a provider step.</summary>
public sealed record DeviceSupportProgress(
    string StepId,
    DeviceSupportStepState State,
    string Message,
    long? BytesReceived = null,
    long? BytesTotal = null,
    bool CanCancel = true);
