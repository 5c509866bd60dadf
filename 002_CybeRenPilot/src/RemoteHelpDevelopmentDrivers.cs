/*
 * Runs one remote-help session from either side over an IRemoteHelpControl. Host polls for a
 * matching incoming request, asks the local user for consent, reports the answer and then hands
 * the connection to RemoteHelpConnection.Host. Viewer requests a session, polls until the host has
 * answered, then connects and runs RemoteHelpConnection.Viewer. Both install a performance tracker
 * on the control first and call StopRemote once the session finishes, whether it ends normally or
 * with an exception.
 */
namespace CybeRen.Pilot;

using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;

public static class RemoteHelpDevelopmentDrivers {
	public static async Task Host(IRemoteHelpControl control, Func<RemoteHelpSessionStateView, CancellationToken, Task<bool>> consent, Func<Bitmap> capture, IRemoteHelpInput input, Action<string> status, CancellationToken ct, Action<Action> registerStop = null, IRemoteClipboardHost303 clipboard = null, IRemoteAdminDesktop303 admin = null) {
		using var performance = new RemoteHelpPerformance(control.Root, "host");
		control.Performance = performance;
		control.PrepareHost();
		try {
			await control.Call<Board>("poll", new { }, ct);
			status("Warte auf eine Fernzugriff-Anfrage vom ausgewählten Rechner");
			while (!ct.IsCancellationRequested) {
				await control.Call<Board>("poll", new { }, ct);
				var requests = await control.Call<RemoteHelpSessionStateView[]>("remote-incoming", new { }, ct);
				if (requests.Length == 0) {
					await Task.Delay(300, ct);
					continue;
				}
				// Only a request from the expected viewer, addressed to this host and in the same
				// tenant, is taken; any other request is ignored and the loop waits 300 ms again.
				var request = requests.FirstOrDefault(x => x.ViewerId == control.OtherId && x.HostId == control.OwnId && x.TenantId == control.TenantId);
				if (request == null) {
					await Task.Delay(300, ct);
					continue;
				}
				var accepted = await consent(request, ct);
				// The answer is sent even when consent is refused, and it carries this process's
				// Windows session id and user SID so the later claims check can compare against
				// the same values.
				await control.Call<JsonElement>("remote-consent", new { SessionId = request.Id, Accepted = accepted, WindowsSessionId = Process.GetCurrentProcess().SessionId, HostUserSid = WindowsIdentity.GetCurrent().User.Value }, ct);
				// A refusal does not end Host; it goes back to polling for another request.
				if (!accepted) continue;
				status("Verbindung wird aufgebaut");
				try {
					using var connect = CancellationTokenSource.CreateLinkedTokenSource(ct);
					// The 20-second limit applies only to establishing the connection; the session
					// itself runs on ct.
					connect.CancelAfter(TimeSpan.FromSeconds(20));
					using var tls = await control.Connect(request.Id, true, connect.Token);
					await RemoteHelpConnection.Host(tls, token => control.Permit(request.Id, token), control.IssuerPublicKey, (claims, token) => {
						// Repeats the request match and also requires the claims to name this
						// exact Windows session and user.
						var authorized = claims.HostId == control.OwnId && claims.ViewerId == control.OtherId && claims.TenantId == control.TenantId && claims.WindowsSessionId == Process.GetCurrentProcess().SessionId && claims.HostUserSid == WindowsIdentity.GetCurrent().User.Value;
						if (authorized) status("Fernsteuerung aktiv · Bildschirm, Maus und Tastatur");
						return Task.FromResult(authorized);
					}, capture, input, ct, registerStop, performance, clipboard, admin);
				} finally {
					// Held keys and buttons are released before stopping, and again in the outer
					// finally for paths that never reach a session.
					input.ReleaseAll();
					await StopRemote(control, request.Id);
				}
				status("Fernzugriff beendet");
				// Host serves one accepted session and then returns.
				return;
			}
		} finally { input.ReleaseAll(); }
	}

	public static async Task Viewer(IRemoteHelpControl control, ChannelReader<RemoteHelpInput> input, Func<Bitmap, Task> showImage, Action<string> status, CancellationToken ct, Func<bool> wantsFrames = null, RemoteHelpViewFreshness freshness = null, Action<long> screenCurrent = null, RemoteClipboard303 clipboard = null, Action<long> desktopChanged = null) {
		using var performance = new RemoteHelpPerformance(control.Root, "viewer");
		control.Performance = performance;
		await control.Call<Board>("poll", new { }, ct);
		var request = await control.Call<RemoteHelpSessionStateView>("remote-request", new { HostId = control.OtherId }, ct);
		status("Verbindung zum Zielrechner wird hergestellt …");
		var awaitingConsent = true;
		try {
			using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
			// The 60-second window covers waiting for the answer and the connect call, not the
			// session.
			wait.CancelAfter(TimeSpan.FromSeconds(60));
			while (true) {
				var value = await control.Call<JsonElement>("remote-status", request.Id, wait.Token);
				// A Payload property means the host has answered; the ended state means the
				// request finished without one.
				if (value.TryGetProperty("Payload", out _)) break;
				if (value.TryGetProperty("State", out var state) && state.GetString() == "ended") throw new RemoteHelpRequestEnded();
				await Task.Delay(300, wait.Token);
			}
			using var tls = await control.Connect(request.Id, false, wait.Token);
			status("Verbunden · Fernsteuerung freigegeben");
			awaitingConsent = false;
			await RemoteHelpConnection.Viewer(tls, token => control.Permit(request.Id, token), control.IssuerPublicKey, input, showImage, ct, wantsFrames, status, performance, freshness, screenCurrent, clipboard, desktopChanged);
		} catch (OperationCanceledException) when (awaitingConsent && !ct.IsCancellationRequested) {
			// A cancellation raised while still waiting that did not come from ct can only be the
			// 60-second limit, so it is reported as a timeout.
			throw new RemoteHelpRequestTimedOut();
		} finally { await StopRemote(control, request.Id); }
	}
	internal static async Task StopRemote(IRemoteHelpControl control, string session) {
		// Uses its own 5-second deadline because it runs in finally blocks where the session token
		// may already be cancelled; expected network failures are swallowed and anything else
		// propagates.
		using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
		try { await control.Call<object>("remote-stop", session, deadline.Token).WaitAsync(deadline.Token); }
		catch (Exception exception) when (RemoteHelpNetworkRecovery.IsExpected(exception)) { }
	}
}
