namespace CybeRen.Pilot;
public static class RemoteUsageClient240
{
	/// <summary>
	/// The usage must belong to the account of the registration in the same answer; another tenant
	/// means the pairing changed while the service checked. A usage the policy refuses is dropped,
	/// so it is shown as unavailable rather than with old figures.
	/// </summary>
	internal static RemoteHelpProductContext Check(RemoteHelpProductContext context,DateTimeOffset now)
	{
		var usage=context.Info.Usage;
		if(usage is not null&&usage.TenantId!=context.Registration.TenantId)throw new RemoteUsageAccountChanged240();
		return usage is null||RemoteUsagePolicy240.Valid(usage,now)?context:context with{Info=context.Info with{Usage=null}};
	}
	/// <summary>Availability is the product check's reason code, "unavailable" without usage, else empty.</summary>
	internal static RemoteUsageSnapshot240 Snapshot(RemoteHelpProductContext context,DateTimeOffset now)
		=>new(context.Registration,context.Info.Usage,context.Info.AvailabilityError??(context.Info.Usage is null?"unavailable":""),now);
	/// <summary>Reads the usage through the local service; nothing is reserved and no session is requested.</summary>
	public static async Task<RemoteUsageSnapshot240> Read(CancellationToken ct)=>Snapshot(await RemoteUsageWorkspace240.Load(ct),DateTimeOffset.UtcNow);
}
