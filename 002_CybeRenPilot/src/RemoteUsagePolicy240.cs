namespace CybeRen.Pilot;
public static class RemoteUsagePolicy240
{
	/// <summary>
	/// A usage counts only for the running billing period, with non-negative minutes, and when it
	/// was reported at most five minutes ago and no more than 5 s ahead of now.
	/// </summary>
	public static bool Valid(RemoteUsageView240? usage,DateTimeOffset now)=>usage is not null&&!string.IsNullOrEmpty(usage.TenantId)
		&&usage.PeriodStart<=now&&now<usage.PeriodEnd&&usage.UsedMinutes>=0&&usage.IncludedMinutes>=0
		&&usage.ReportedAt<=now.AddSeconds(5)&&now-usage.ReportedAt<=TimeSpan.FromMinutes(5);
	/// <summary>The usage as the card shows it.</summary>
	public static string Describe(RemoteUsageView240 usage)=>$"{usage.UsedMinutes} von {usage.IncludedMinutes} Minuten Fernzugriff genutzt (bis {usage.PeriodEnd.LocalDateTime:dd.MM.yyyy})";
}
