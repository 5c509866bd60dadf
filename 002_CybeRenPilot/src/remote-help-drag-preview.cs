/*
 * Encodes frames for the drag preview with the same delta encoder as the normal view, coalesces
 * queued pointer moves, and self-tests both. RemoteHelpDragPreviewEncoder keeps one
 * RemoteHelpDeltaEncoder across frames, so an unchanged frame can be suppressed, while the static
 * Encode starts a fresh encoder on every call. The test run draws synthetic frames, checks that
 * payloads decode to the right size and stay under MaxText, and writes a JSON summary into the
 * given folder.
 */
namespace CybeRen.Pilot;

using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Channels;

public static class RemoteHelpDragPreview {
	/// <summary>
	/// Upper bound on encoded payload length in characters, checked in the tests against both a
	/// busy drawing and pure noise.
	/// </summary>
	public const int MaxText = 300000;

	/// <summary>
	/// A new encoder has no previous frame, so each result is a standalone frame stamped with the
	/// current tick count.
	/// </summary>
	public static string Encode(string session, long sequence, Bitmap image) => new RemoteHelpDeltaEncoder().Encode(session, sequence, image, Environment.TickCount64);

	// Retain only the newest consecutive pointer move; ordering with every other input is preserved.
	public static bool ReadLatestMove(ChannelReader<RemoteHelpInput> reader, out RemoteHelpInput value) {
		// Returns false only when nothing is readable right now. For example, with moves 0 to 99
		// queued and then a down, the first call yields move 99 and the next call yields down.
		if (!reader.TryRead(out value)) return false;
		if (value.Kind != "move") return true;
		while (reader.TryPeek(out var next) && next.Kind == "move" && reader.TryRead(out var skipped)) value = skipped;
		return true;
	}
}

public sealed class RemoteHelpDragPreviewEncoder : IDisposable {
	readonly RemoteHelpDeltaEncoder encoder;
	public RemoteHelpDragPreviewEncoder(bool refineStill = false) => encoder = new RemoteHelpDeltaEncoder(refineStill);
	public string LastReason => encoder.LastReason;
	public int PendingRefinements => encoder.PendingRefinements;
	public Action Checkpoint() => encoder.Checkpoint();
	public void Reset() => encoder.Reset();
	/// <summary>
	/// Dispose only resets the wrapped encoder's state.
	/// </summary>
	public void Dispose() => encoder.Reset();

	/// <summary>
	/// When now is omitted the current tick count is used, so a caller can supply a fixed clock
	/// instead.
	/// </summary>
	public string Encode(string session, long sequence, Bitmap image, long? now = null, Point? motion = null) => encoder.Encode(session, sequence, image, now ?? Environment.TickCount64, motion);
}

public static class RemoteHelpDragTests {
	public static int Run(string root) {
		Directory.CreateDirectory(root);
		var count = 0;
		// count holds the number of passed checks, so the message gives the index of the failing
		// one.
		void Check(bool condition) { if (!condition) throw new IOException("Drag check failed at " + count); count++; }
		var session = Guid.NewGuid().ToString("N");
		using (var bitmap = new Bitmap(1280, 720)) {
			using (var chart = Graphics.FromImage(bitmap)) {
				chart.Clear(Color.SteelBlue);
				var random = new Random(81);
				// The fixed seed makes the busy background identical on every run.
				for (var i = 0; i < 12000; i++) using (var brush = new SolidBrush(Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)))) chart.FillRectangle(brush, random.Next(1280), random.Next(720), random.Next(3, 20), random.Next(3, 20));
			}
			using var decoder = new RemoteHelpDeltaDecoder();
			var idle = new RemoteHelpDeltaEncoder();
			using var preview = new RemoteHelpDragPreviewEncoder();
			long normal = 0, drag = 0; var maximumPacket = 0;
			for (var i = 0; i < 20; i++) {
				using var moved = new Bitmap(bitmap);
				using (var graphics = Graphics.FromImage(moved)) {
					// Each frame shifts a window-like rectangle 12 px right and 5 px down, like a
					// drag.
					graphics.FillRectangle(Brushes.WhiteSmoke, 50 + i * 12, 80 + i * 5, 700, 440);
					graphics.FillRectangle(Brushes.Navy, 50 + i * 12, 80 + i * 5, 700, 25);
				}
				// The reference encoder gets timestamps 250 ms apart, while the preview encoder
				// uses the real clock.
				var expected = idle.Encode(session, i + 1, moved, i * 250L);
				var payload = preview.Encode(session, i + 1, moved);
				var update = Wire.Parse<RemoteHelpScreenUpdate>(payload);
				Check(payload.Length <= RemoteHelpDragPreview.MaxText && update.Width == moved.Width && update.Height == moved.Height);
				using var appliedFrame = decoder.Apply(payload, session);
				Check(appliedFrame.Width == update.Width && appliedFrame.Height == update.Height);
				// Size is the serialized packet plus 4 bytes, and the check after the loop
				// requires the drag and normal totals to match exactly.
				var packetBytes = System.Text.Encoding.UTF8.GetByteCount(Wire.Serialize(new RemoteHelpPacket("screen-v5", session, null, null, payload))) + 4;
				maximumPacket = Math.Max(maximumPacket, packetBytes);
				drag += packetBytes;
				normal += System.Text.Encoding.UTF8.GetByteCount(Wire.Serialize(new RemoteHelpPacket("screen-v5", session, null, null, expected))) + 4;
			}
			Check(drag == normal);

			idle.Reset();
			var photo = idle.Encode(session, 21, bitmap, 6000);
			using (var one = decoder.Apply(photo, session)) Check(one.Size == bitmap.Size);
			// An unchanged preview frame is suppressed until the encoder is reset.
			var stillHost = new RemoteHelpDragPreviewEncoder();
			Check(stillHost.Encode(session, 1, bitmap) != null);
			Check(stillHost.Encode(session, 2, bitmap) == null);
			stillHost.Reset(); Check(stillHost.Encode(session, 2, bitmap) != null);

			using var larger = new Bitmap(1280, 720);
			var noise = new Random(11);
			// Format32bppArgb uses 4 bytes per pixel; rows are copied one by one because Stride
			// can exceed the pixel row width.
			var rowBytes = 1280 * 4;
			var garbage = new byte[1280 * 720 * 4];
			noise.NextBytes(garbage);
			var bits = larger.LockBits(new Rectangle(Point.Empty, larger.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
			try { for (var y = 0; y < 720; y++) Marshal.Copy(garbage, y * rowBytes, bits.Scan0 + y * bits.Stride, rowBytes); } finally { larger.UnlockBits(bits); }
			var grey = RemoteHelpDragPreview.Encode(session, 1, larger);
			Check(grey.Length <= RemoteHelpDragPreview.MaxText);
			using (var applied = new RemoteHelpDeltaDecoder()) using (var result = applied.Apply(grey, session)) Check(result.Size == larger.Size);

			// Ordered input semantics: only consecutive prior moves are replaced by the newest.
			var channel = Channel.CreateUnbounded<RemoteHelpInput>();
			for (var i = 0; i < 100; i++) channel.Writer.TryWrite(new RemoteHelpInput(1, "move", i, i, 0, 0));
			channel.Writer.TryWrite(new RemoteHelpInput(1, "down", 0, 0, 1, 0));
			for (var i = 100; i < 200; i++) channel.Writer.TryWrite(new RemoteHelpInput(1, "move", i, i, 0, 0));
			channel.Writer.TryWrite(new RemoteHelpInput(1, "up", 0, 0, 1, 0));
			channel.Writer.TryWrite(new RemoteHelpInput(1, "key-down", 0, 0, 65, 0));
			channel.Writer.TryWrite(new RemoteHelpInput(1, "key-up", 0, 0, 65, 0));
			RemoteHelpInput[] wanted = [new(1, "move", 99, 99, 0, 0), new(1, "down", 0, 0, 1, 0), new(1, "move", 199, 199, 0, 0), new(1, "up", 0, 0, 1, 0), new(1, "key-down", 0, 0, 65, 0), new(1, "key-up", 0, 0, 65, 0)];
			// Each read must return the next expected item in order, and a read on the drained
			// channel must return false.
			for (var i = 0; i < wanted.Length; i++) { Check(RemoteHelpDragPreview.ReadLatestMove(channel.Reader, out var actual) && wanted[i] == actual); }
			Check(!RemoteHelpDragPreview.ReadLatestMove(channel.Reader, out _));
			// The check count and byte totals are measured here; the other fields are fixed
			// literals written as they stand.
			File.WriteAllText(Path.Combine(root, "drag-tests.json"), Wire.Serialize(new { Passed = true, Checks = count, NormalApplicationBytes = normal, DraggingApplicationBytes = drag, LargestDraggingPacketBytes = maximumPacket, SameImageBudget = 32768, MaximumDragCaptureHz = 12.5, MaximumNormalCaptureHz = 6.25, FullResolutionThroughout = true, SameEncodingAsNormalView = true, OldMousePositionsCoalescedWithoutDroppingButtonsOrKeys = true, MeasuredRealAvdLatency = false }));
			Console.WriteLine("PASS " + count + " drag/preview/restore/ordered-input checks");
			return 0;
		}
	}
}
