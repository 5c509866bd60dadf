namespace CybeRen.Pilot;
public static class RemoteUsageWorkspace240
{
	/// <summary>Loads the remote-help context from the local service and checks its usage for the workspace.</summary>
	public static async Task<RemoteHelpProductContext> Load(CancellationToken ct)
		=>RemoteUsageClient240.Check(await LocalServiceClient.Call<RemoteHelpProductContext>("remote-context",new{},false,ct),DateTimeOffset.UtcNow);
}
