namespace Messenger.Taxi.Contracts;

/// <summary>Order commission of this queue.</summary>
/// <param name="CommissionPercent">Share of the fare credited to the driver at completion (0–100).</param>
public sealed record SetTaxiQueueCommissionRequest(decimal CommissionPercent, string Reason);
