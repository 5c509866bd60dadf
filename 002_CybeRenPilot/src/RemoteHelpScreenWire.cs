/*
 * Converts remote-help packets to and from a compact binary body and frames those bodies on a
 * stream. Encode writes a little-endian header (a magic number, a kind byte and the 16-byte
 * session GUID) and then a payload chosen by the kind. Decode reads the same layout back, rejects
 * trailing bytes, and rebuilds the packet, turning screen frames back into text through
 * Wire.Serialize. WriteBody and Read add and strip a four-byte big-endian length prefix, so a
 * sender using Write or WriteBody pairs with a receiver using Read.
 */
namespace CybeRen.Pilot;

using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

public static class RemoteHelpScreenWire {
  /// <summary>
  /// Upper bound on a body in bytes. Encode checks it after writing; Decode, WriteBody and Read
  /// check it before doing any work.
  /// </summary>
  const int Maximum = 250000;
  /// <summary>
  /// Written as the first four bytes of every body, and Decode rejects any body that does not start
  /// with it.
  /// </summary>
  const int Magic = 893932111;

  public static byte[] Encode(RemoteHelpPacket packet) {
    // The session must be 32 hex digits without hyphens. ToByteArray gives 16 bytes, which Decode
    // turns back into the same string with new Guid and ToString("N").
    if (!Guid.TryParseExact(packet.SessionId, "N", out var session))
      throw new IOException("Bildsitzung ungültig.");
    // These byte codes are the ones Decode maps back to names. An unknown name throws before
    // anything is written.
    var kind = packet.Kind switch {
      "screen-v5" => (byte)1,
      "screen-pulse" => (byte)2,
      "screen-paused" => (byte)3,
      "screen-current" => (byte)4,
      "screen-stopped" => (byte)5,
      "clipboard-result" => (byte)6,
      "clipboard-error" => (byte)7,
      "desktop-epoch" => (byte)8,
      _ => throw new IOException("Bildnachricht ungültig.")
    };
    using var output = new MemoryStream();
    using var writer = new BinaryWriter(output);
    writer.Write(Magic); writer.Write(kind);
    writer.Write(session.ToByteArray());
    // Both clipboard kinds carry a request GUID, but only a result (6) carries text,
    // length-prefixed by BinaryWriter and read back with ReadString. An error body is 4+1+16+16 =
    // 37 bytes.
    if (kind is 6 or 7) {
      if (!Guid.TryParseExact(packet.RequestId, "N", out var request))
        throw new IOException("Zwischenablagekennung fehlt.");
      writer.Write(request.ToByteArray());
      if (kind == 6) writer.Write(RemoteClipboardText303.Validate(packet.Text));
    } else if (kind == 8) {
      if (packet.DesktopEpoch < 1) throw new IOException("Bildschirmkennung fehlt.");
      writer.Write(packet.DesktopEpoch);
    } else if (kind == 1) {
      // The text length is bounded before Wire.Parse runs, so oversized frames are never parsed.
      if (packet.Frame == null || packet.Frame.Length > RemoteHelpDeltaEncoder.MaxText) throw new IOException("Bilddaten fehlen.");
      var update = Wire.Parse<RemoteHelpScreenUpdate>(packet.Frame);
      // Null copies count as zero here, but the null itself is kept in flag bit 4 so Decode can
      // restore it.
      var copies = update.Copies ?? Array.Empty<RemoteHelpCopy>();
      var byteLimit = RemoteHelpDeltaEncoder.TileByteLimit(update.Width, update.Height);
      if (packet.Frame.Length > RemoteHelpDeltaEncoder.TextLimit(update.Width, update.Height))
        throw new IOException("Bilddaten zu groß.");
      // These ranges make the later ushort and byte casts of size and counts lossless.
      if (update.Version != 5 || update.SessionId != packet.SessionId || update.Sequence < 1
        || update.Width is < 1 or > 1920 || update.Height is < 1 or > 1080 || copies.Length > RemoteHelpDeltaEncoder.MaxCopies
        || update.Tiles == null || update.Tiles.Length > 240) throw new IOException("Bildkopf ungültig.");
      // The frame header after the session is 8 (sequence) + 2 + 2 (size) + 1 (flags) + 1 (copy
      // count) + 2 (tile count) = 16 bytes.
      writer.Write(update.Sequence);
      writer.Write((ushort)update.Width); writer.Write((ushort)update.Height);
      // Bit 1 is keyframe, bit 2 is reset history and bit 4 is null copies. For example, a
      // keyframe with null copies gives 1|4 = 5, and Decode rejects anything above 7.
      writer.Write((byte)((update.Keyframe ? 1 : 0) | (update.ResetHistory ? 2 : 0) |
        (update.Copies == null ? 4 : 0)));
      writer.Write((byte)copies.Length); writer.Write((ushort)update.Tiles.Length);
      foreach (var copy in copies) {
        if (copy == null || copy.SourceSequence < 0)
          throw new IOException("Bildkopie ungültig.");
        // Checking 0..1920 keeps the ushort casts below from wrapping. Each copy takes 6×2 + 8 =
        // 20 bytes.
        foreach (var value in new[] { copy.SourceX, copy.SourceY, copy.X, copy.Y, copy.Width, copy.Height })
          if (value is < 0 or > 1920) throw new IOException("Bildkopie ungültig.");
        writer.Write((ushort)copy.SourceX); writer.Write((ushort)copy.SourceY);
        writer.Write((ushort)copy.X); writer.Write((ushort)copy.Y);
        writer.Write((ushort)copy.Width); writer.Write((ushort)copy.Height);
        writer.Write(copy.SourceSequence);
      }
      foreach (var tile in update.Tiles) {
        // The base64 text is bounded before decoding, and the raw byte count is checked again
        // after decoding.
        if (tile == null || tile.Data == null || tile.Data.Length >
          RemoteHelpDeltaEncoder.TileTextLimit(update.Width, update.Height))
          throw new IOException("Bildbereich ungültig.");
        foreach (var value in new[] { tile.X, tile.Y, tile.Width, tile.Height })
          if (value is < 0 or > 1920) throw new IOException("Bildbereich ungültig.");
        writer.Write((ushort)tile.X); writer.Write((ushort)tile.Y);
        writer.Write((ushort)tile.Width); writer.Write((ushort)tile.Height);
        writer.Write(tile.Format switch {
          "png" => (byte)1,
          "jpeg" => (byte)2,
          _ => throw new IOException("Bildformat ungültig.")
        });
        byte[] data;
        // Tiles travel as raw bytes rather than base64 text, and Decode re-encodes them with
        // ToBase64String.
        try { data = Convert.FromBase64String(tile.Data); }
        catch (FormatException error) { throw new IOException("Bilddaten ungültig.", error); }
        // Empty tiles are rejected. Decode applies the same TileByteLimit computed from the same
        // width and height.
        if (data.Length < 1 || data.Length > byteLimit) throw new IOException("Bilddaten zu groß.");
        // Each tile record is 13 header bytes followed by its data.
        writer.Write(data.Length); writer.Write(data);
      }
    } else {
      // Kinds 2 to 5 carry no frame, and only screen-current (4) adds an 8-byte revision.
      if (packet.Frame != null) throw new IOException("Unerwartete Bilddaten.");
      if (kind == 4) {
        if (packet.ViewRevision < 1) throw new IOException("Ansichtsbestätigung ungültig.");
        writer.Write(packet.ViewRevision);
      }
    }
    // The total size is known only after every tile has been written, so the limit is checked
    // last.
    if (output.Length > Maximum) throw new IOException("Bildnachricht zu groß.");
    return output.ToArray();
  }

  public static RemoteHelpPacket Decode(byte[] bytes) {
    // 21 = 4 (magic) + 1 (kind) + 16 (session), the size of a bare pulse, paused or stopped body.
    if (bytes.Length < 21 || bytes.Length > Maximum)
      throw new IOException("Bildnachricht ungültig.");
    try {
      using var input = new MemoryStream(bytes, false);
      using var reader = new BinaryReader(input);
      if (reader.ReadInt32() != Magic) throw new IOException("Bildformat nicht unterstützt.");
      var kind = reader.ReadByte();
      var session = reader.ReadBytes(16);
      // ReadBytes returns a short array at the end of the data instead of throwing, hence the
      // explicit length check.
      if (session.Length != 16) throw new IOException("Bildsitzung fehlt.");
      var sessionId = new Guid(session).ToString("N");
      if (kind is 6 or 7) {
        var requestBytes = reader.ReadBytes(16);
        if (requestBytes.Length != 16) throw new IOException("Zwischenablagekennung fehlt.");
        // An error packet (7) has no text on the wire and decodes with an empty string.
        var text = kind == 6 ? RemoteClipboardText303.Validate(reader.ReadString()) : "";
        // Rejecting leftover bytes gives each non-frame kind exactly one valid length.
        if (input.Position != input.Length) throw new IOException("Zusätzliche Zwischenablagedaten.");
        return new RemoteHelpPacket(kind == 6 ? "clipboard-result" : "clipboard-error",
          sessionId, RequestId: new Guid(requestBytes).ToString("N"), Text: text);
      }
      if (kind == 8) {
        var desktopEpoch = reader.ReadInt64();
        if (desktopEpoch < 1 || input.Position != input.Length)
          throw new IOException("Bildschirmkennung ungültig.");
        return new RemoteHelpPacket("desktop-epoch", sessionId, DesktopEpoch: desktopEpoch);
      }
      if (kind is 2 or 3 or 5) {
        if (input.Position != input.Length) throw new IOException("Zusätzliche Bilddaten.");
        return new RemoteHelpPacket(kind switch { 2 => "screen-pulse", 3 => "screen-paused",
          _ => "screen-stopped" }, sessionId);
      }
      if (kind == 4) {
        var revision = reader.ReadInt64();
        if (revision < 1 || input.Position != input.Length)
          throw new IOException("Ansichtsbestätigung ungültig.");
        return new RemoteHelpPacket("screen-current", sessionId, ViewRevision: revision);
      }
      if (kind != 1) throw new IOException("Bildtyp ungültig.");
      var sequence = reader.ReadInt64();
      var width = reader.ReadUInt16();
      var height = reader.ReadUInt16();
      var flags = reader.ReadByte();
      var copyCount = reader.ReadByte();
      var tileCount = reader.ReadUInt16();
      // These are Encode's header limits re-applied. Flag bit 4 (null copies) together with a
      // nonzero copy count is contradictory and rejected.
      if (sequence < 1 || width is < 1 or > 1920 || height is < 1 or > 1080 ||
        flags > 7 || copyCount > RemoteHelpDeltaEncoder.MaxCopies || tileCount > 240 ||
        ((flags & 4) != 0 && copyCount != 0)) throw new IOException("Bildkopf ungültig.");
      var byteLimit = RemoteHelpDeltaEncoder.TileByteLimit(width, height);
      var copies = new RemoteHelpCopy[copyCount];
      // Fields are read in the order Encode writes them: source x and y, target x and y, width,
      // height, source sequence.
      for (var index = 0; index < copyCount; index++)
        copies[index] = new RemoteHelpCopy(reader.ReadUInt16(), reader.ReadUInt16(),
          reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt16(),
          reader.ReadInt64());
      var tiles = new RemoteHelpTile[tileCount];
      for (var index = 0; index < tileCount; index++) {
        var x = reader.ReadUInt16();
        var y = reader.ReadUInt16();
        var tileWidth = reader.ReadUInt16();
        var tileHeight = reader.ReadUInt16();
        var format = reader.ReadByte() switch {
          1 => "png",
          2 => "jpeg",
          _ => throw new IOException("Bildformat ungültig.")
        };
        var length = reader.ReadInt32();
        // Comparing with the remaining bytes makes a declared length that runs past the body
        // throw, rather than produce a short tile.
        if (length < 1 || length > byteLimit || length > input.Length - input.Position)
          throw new IOException("Bildlänge ungültig.");
        tiles[index] = new RemoteHelpTile(x, y, tileWidth, tileHeight, format,
          Convert.ToBase64String(reader.ReadBytes(length)));
      }
      if (input.Position != input.Length) throw new IOException("Zusätzliche Bilddaten.");
      // The packet is rebuilt as a version 5 update. Flag bit 4 turns the empty array back into
      // null copies.
      var frame = Wire.Serialize(new RemoteHelpScreenUpdate(5, sessionId, sequence, width, height,
        (flags & 1) != 0, tiles, (flags & 4) != 0 ? null : copies, (flags & 2) != 0));
      // The re-serialized text is checked against the same limit that Encode applies to incoming
      // frames.
      if (frame.Length > RemoteHelpDeltaEncoder.TextLimit(width, height))
        throw new IOException("Bilddaten zu groß.");
      return new RemoteHelpPacket("screen-v5", sessionId, null, null, frame);
    } catch (EndOfStreamException error) { throw new IOException("Bildnachricht unvollständig.", error); }
  }

  /// <summary>
  /// The body gets a four-byte big-endian length prefix. A 21-byte body, for example, is preceded
  /// by 00 00 00 15.
  /// </summary>
  public static async Task WriteBody(Stream stream, byte[] body, CancellationToken ct) {
    if (body.Length is < 21 or > Maximum) throw new IOException("Bildlänge ungültig.");
    var size = new byte[4];
    BinaryPrimitives.WriteInt32BigEndian(size, body.Length);
    await stream.WriteAsync(size, ct);
    await stream.WriteAsync(body, ct);
    // Flushing pushes the prefix and body out together before the task completes.
    await stream.FlushAsync(ct);
  }

  public static Task Write(Stream stream, RemoteHelpPacket packet, CancellationToken ct)
    => WriteBody(stream, Encode(packet), ct);

  /// <summary>
  /// Reads one framed body and decodes it. The length is validated before the buffer is allocated,
  /// and ReadExactlyAsync throws if the stream ends early.
  /// </summary>
  public static async Task<RemoteHelpPacket> Read(Stream stream, CancellationToken ct) {
    var size = new byte[4];
    await stream.ReadExactlyAsync(size, ct);
    var length = BinaryPrimitives.ReadInt32BigEndian(size);
    if (length is < 21 or > Maximum) throw new IOException("Bildlänge ungültig.");
    var data = new byte[length];
    await stream.ReadExactlyAsync(data, ct);
    return Decode(data);
  }
}
