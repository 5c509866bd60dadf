/*
 * Decides when a server reply counts as removal of this host's pairing, and trims agent snapshots
 * so that a removed or unpaired state exposes no stale pairing data. PairingRemovalTests runs
 * these rules locally through assertions, printing each passing case and returning 0, or 1 at the
 * first failure.
 */
using System.Net;

namespace CybeRen.Pilot;

public sealed record RemovedRegistration(string HostId, DateTimeOffset Confirmed);

public static class PairingRemoval
{
	// Only an explicit 401 "removed" answer to a signed request of the current
	// host erases a pairing; an authentication failure is not a removal.
	public static bool Confirms(HttpStatusCode status, string? code, string suffix, object request,
		Registration? registration) => status == HttpStatusCode.Unauthorized && code == "removed" &&
		suffix == "/api" && registration is not null && request is SignedRequest { HostId: var host } &&
		host == registration.HostId;

	/// <summary>
	/// A removed registration drops the board, local devices and desired connections; an unpaired
	/// snapshot drops only the board and desired connections, keeping local devices; a paired
	/// snapshot passes through unchanged.
	/// </summary>
	public static AgentSnapshot Visible(AgentSnapshot value)
	{
		if (value.RegistrationRemoved)
			return value with { Board = null, LocalDevices = [], Desired = [] };
		return value.Registration is null ? value with { Board = null, Desired = [] } : value;
	}
}

public static class PairingRemovalTests
{
	public static int Run()
	{
		// Counts passing cases for the final summary line.
		int count = 0;
		try
		{
			// This whole scenario is deliberately local.
			var registration = new Registration(new('a', 32), new('b', 32), "https://relay-usb.example/usb-product-control-test");
			var request = new SignedRequest("poll", registration.HostId, 0, "nonce", "{}", "proof");
			Assert(PairingRemoval.Confirms(HttpStatusCode.Unauthorized, "removed", "/api", request, registration),
				"explicit removal of current registration is recognized", ref count);
			// Each of these codes, including the empty one, comes with status 401 and must still
			// not count as removal.
			foreach (var other in new[] { "auth", "replay", "remote", "" })
				Assert(!PairingRemoval.Confirms(HttpStatusCode.Unauthorized, other, "/api", request, registration),
					"authentication failure is not removal: " + other, ref count);
			Assert(!PairingRemoval.Confirms(HttpStatusCode.ServiceUnavailable, "removed", "/api", request, registration),
				"temporary service failure preserves pairing", ref count);
			Assert(!PairingRemoval.Confirms(HttpStatusCode.Unauthorized, "removed", "/enroll", request, registration),
				"enrollment error does not revoke existing registration", ref count);
			Assert(!PairingRemoval.Confirms(HttpStatusCode.Unauthorized, "removed", "/api",
				request with { HostId = new('c', 32) }, registration),
				"late response for previous host cannot remove current pairing", ref count);
			Assert(!PairingRemoval.Confirms(HttpStatusCode.Unauthorized, "removed", "/api", request, null),
				"late response cannot restore removed local pairing", ref count);

			var now = DateTimeOffset.UtcNow;
			var remote = new RemoteHost("remote-secret", "Private remote name", "private-certificate", now, []);
			var board = new Board(registration.HostId, 3, [remote], []);
			// The trailing true sets RegistrationRemoved, so Visible must strip the remote host
			// and desired connection built here.
			var snapshot = new AgentSnapshot(registration, board, [], "Removed", now,
				now.AddMonths(1), "protected", true,
				[new DesiredConnection("remote-secret", "device-secret", true, "usb")], true);
			// Checking the serialized text, not the object, confirms that none of the seeded
			// values reaches the wire form.
			var wire = Wire.Serialize(PairingRemoval.Visible(snapshot));
			Assert(!wire.Contains("remote-secret") && !wire.Contains("Private remote name") &&
				!wire.Contains("private-certificate") && !wire.Contains("device-secret"),
				"removed registration exposes no cached remote identity or desired device", ref count);
			Assert(PairingRemoval.Visible(snapshot).RegistrationRemoved, "removed state survives snapshot serialization boundary", ref count);
			Assert(PairingRemoval.Visible(snapshot with { Registration = null, RegistrationRemoved = false }).Board is null,
				"unpaired snapshot cannot expose a stale board", ref count);
			// With a registration present and no removal flag, Visible returns the snapshot
			// unchanged, so the same board comes back.
			Assert(PairingRemoval.Visible(snapshot with { RegistrationRemoved = false }).Board == board,
				"ordinary offline registration retains its board", ref count);
			Console.WriteLine("PASS " + count + " isolated local removal/privacy cases.");
			return 0;
		}
		catch (Exception ex) { Console.Error.WriteLine(ex); return 1; }
	}
	private static void Assert(bool ok, string name, ref int count)
	{
		// Throwing stops at the first failing case; Run catches it, prints the exception and
		// returns 1.
		if (!ok) throw new Exception(name);
		count++;
		Console.WriteLine("PASS " + name);
	}
}
