/*
 * Encodes screen captures as JSON updates, either a full key frame or motion copies plus changed
 * tiles. Encode keeps the last sent pixels, their size and the last key-frame time, and diffs each
 * capture against them. Reset forces a key frame next.
 */
using System.Drawing.Drawing2D; using System.Drawing.Imaging; using System.Runtime.InteropServices; namespace CybeRen.Pilot;
public sealed class RemoteHelpPreviousDeltaEncoder
{
 public const int TileSize=64,MaxText=145000;byte[]? previous;int width,height;long lastKey;
 public void Reset()=>previous=null;
 internal static byte[] Pixels(Bitmap image)
 {
  // SourceCopy keeps alpha unblended. Rows drop their stride padding, so a 1280x720 image gives
  // 3,686,400 bytes.
  using var full=new Bitmap(image.Width,image.Height,PixelFormat.Format32bppArgb);using(var g=Graphics.FromImage(full)){g.CompositingMode=CompositingMode.SourceCopy;g.DrawImageUnscaled(image,0,0);}var data=full.LockBits(new(Point.Empty,full.Size),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);try{var o=new byte[image.Width*image.Height*4];for(var y=0;y<image.Height;y++)Marshal.Copy(data.Scan0+y*data.Stride,o,y*image.Width*4,image.Width*4);return o;}finally{full.UnlockBits(data);}
 }
 static byte[] EncodeImage(Bitmap image,string format,long quality=40)
 {using var ms=new MemoryStream();if(format=="png")image.Save(ms,ImageFormat.Png);else{var c=ImageCodecInfo.GetImageEncoders().Single(x=>x.FormatID==ImageFormat.Jpeg.Guid);using var p=new EncoderParameters(1);p.Param[0]=new EncoderParameter(System.Drawing.Imaging.Encoder.Quality,quality);image.Save(ms,c,p);}return ms.ToArray();}
 /// <summary>
 /// Keeps the smaller of PNG and JPEG, and PNG on a tie.
 /// </summary>
 static RemoteHelpTile Tile(Bitmap image,Rectangle rect)
 {using var rgb=image.Clone(rect,PixelFormat.Format24bppRgb);var png=EncodeImage(rgb,"png");var jpeg=EncodeImage(rgb,"jpeg");var useJpeg=jpeg.Length<png.Length;return new(rect.X,rect.Y,rect.Width,rect.Height,useJpeg?"jpeg":"png",Convert.ToBase64String(useJpeg?jpeg:png));}
 public string? Encode(string session,long sequence,Bitmap image,long now,Point? motion=null)
 {
  if(!Guid.TryParseExact(session,"N",out _)||sequence<1||image.Width is<1 or>1280||image.Height is<1 or>720)throw new IOException("Bildschirmbereich ungültig.");
  // A key frame is used when there are no previous pixels, the size changed, now went backwards,
  // or 60000 has elapsed since the last key frame.
  var current=Pixels(image);var key=previous==null||width!=image.Width||height!=image.Height||now<lastKey||now-lastKey>=60000;var tiles=new List<RemoteHelpTile>();
  var copies=key?[]:RemoteHelpMotion.Find(previous!,current,image.Width,image.Height,motion);
  string Wrap(bool k,RemoteHelpTile[] parts)=>Wire.Serialize(new RemoteHelpScreenUpdate(3,session,sequence,image.Width,image.Height,k,parts,k?null:copies,false));
  // Diffs against what the receiver holds once the copies are applied.
  var candidatePrevious=key?null:copies.Length==0?previous:RemoteHelpMotion.Apply(previous!,image.Width,copies);
  if(!key)
  {var boxes=new List<Rectangle>();
  // The 64x64 cells are clipped at the edges, so a width of 1000 leaves a last column 40 wide at
  // 960. No change and no motion returns null.
  for(var top=0;top<image.Height;top+=TileSize)for(var left=0;left<image.Width;left+=TileSize){var box=RemoteHelpMotion.ChangedBounds(candidatePrevious!,current,image.Width,new Rectangle(left,top,Math.Min(TileSize,image.Width-left),Math.Min(TileSize,image.Height-top)));if(!box.IsEmpty)boxes.Add(box);}if(boxes.Count==0&&copies.Length==0)return null;
  if(boxes.Count>80)key=true;else foreach(var rect in boxes)tiles.Add(Tile(image,rect));}
  var text=key?"":Wrap(false,tiles.ToArray());
  // Falls back to one full-frame tile, then to JPEG at qualities from 30 down to 5 until the text
  // is under 145000 characters.
  if(key||text.Length>MaxText||tiles.Count>80)
  {key=true;var full=Tile(image,new(Point.Empty,image.Size));text=Wrap(true,[full]);foreach(var q in new long[]{30,20,12,5}){if(text.Length<=MaxText)break;var jpeg=EncodeImage(image,"jpeg",q);text=Wrap(true,[new(0,0,image.Width,image.Height,"jpeg",Convert.ToBase64String(jpeg))]);}}
  if(text.Length>MaxText)throw new IOException("Bildschirmupdate zu groß.");
  // An oversize throw above leaves this state untouched. Deltas patch only the changed tile rows
  // into the stored pixels.
  if(key){previous=current;lastKey=now;}else
  {previous=candidatePrevious;foreach(var t in tiles)for(var row=t.Y;row<t.Y+t.Height;row++)Array.Copy(current,(row*image.Width+t.X)*4,previous!, (row*image.Width+t.X)*4,t.Width*4);}
  width=image.Width;height=image.Height;return text;
 }
}
