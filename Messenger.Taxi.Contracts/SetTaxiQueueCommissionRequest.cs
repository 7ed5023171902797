namespace Messenger.Taxi.Contracts;

/// <summary>Personal order commission for taxis in this security department.</summary>
/// <param name="CommissionPercent">Share of the fare credited to the driver at completion (0–100).</param>
public sealed record SetTaxiQueueCommissionRequest(decimal CommissionPercent, string Reason);
