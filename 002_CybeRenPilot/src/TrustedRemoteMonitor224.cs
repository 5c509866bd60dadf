namespace CybeRen.Pilot;
public sealed partial class TrustedRemoteMonitor224
{
	/// <summary>
	/// One pass per tick. While a trusted session runs, a changed, revoked or unreadable policy
	/// closes its window. Otherwise a waiting request from the configured source opens the host
	/// window, but only while the policy matches the current account, board and entitlement.
	/// </summary>
	async Task Poll()
	{
		if(loading||stop.IsCancellationRequested||owner.IsDisposed)return;
		var policy=TrustedRemote224.Read();
		if(active is {IsDisposed:false}){if(policy!=activePolicy)active.Close();return;}
		if(policy?.Version!=1)return;
		loading=true;
		try
		{
			var context=await LocalServiceClient.Call<RemoteHelpProductContext>("remote-context",new{},false,stop.Token);
			if(!TrustedRemote224.Matches(policy,context,policy.ViewerId,TrustedRemote224.User,DateTimeOffset.UtcNow))return;
			var requests=await LocalServiceClient.Call<RemoteHelpSessionStateView[]>("remote-incoming",new{},false,stop.Token);
			if(stop.IsCancellationRequested||!requests.Any(x=>x.TenantId==policy.TenantId&&x.HostId==policy.HostId&&x.ViewerId==policy.ViewerId))return;
			var peer=context.Board.Hosts.Single(x=>x.Id==policy.ViewerId);
			string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TorraRix","RemoteHelp",Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(root);
			// The policy's viewer is served without asking while the policy still matches; any other request is asked.
			var form=new RemoteHelpWindowsHostForm(root,false,()=>new RemoteHelpProductControl(context,peer.Id,root),null,peer.Name,null,null,context.Registration,
				async(request,ct)=>TrustedRemote224.Read() is { } current&&request.TenantId==current.TenantId&&request.HostId==current.HostId&&
					TrustedRemote224.Matches(current,await LocalServiceClient.Call<RemoteHelpProductContext>("remote-context",new{},false,ct),request.ViewerId,TrustedRemote224.User,DateTimeOffset.UtcNow));
			form.FormClosed+=(_,_)=>{if(active==form){active=null;activePolicy=null;}form.Dispose();};
			active=form;activePolicy=policy;
			form.Show();
		}
		catch(Exception caught) when(RemoteHelpNetworkRecovery.IsExpected(caught)){}
		finally{loading=false;}
	}
}
