namespace CybeRen.Pilot;
/// <summary>
/// Remote-help usage of one customer account in its current billing period, as the central service
/// reports it with "remote-info". Minutes are whole minutes of remote sessions.
/// </summary>
public sealed record RemoteUsageView240(string TenantId,DateTimeOffset PeriodStart,DateTimeOffset PeriodEnd,int UsedMinutes,int IncludedMinutes,DateTimeOffset ReportedAt);
