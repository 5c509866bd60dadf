/*
 * Turns a peer's reported screen bounds into a maximum frame size, shrinks bitmaps to fit, and
 * retries an oversized encode at 1280×720.
 */
using System.Drawing;

namespace CybeRen.Pilot;
public static class RemoteHelpResolution { public static readonly Size Legacy=new Size(1280,720), FullHd=new Size(1920,1080);
 /// <summary>
 /// Only (0,0), which maps to 1280×720, and exactly 1920×1080 are accepted; any other pair throws.
 /// </summary>
 public static Size Negotiate(int width,int height){if(width==0&&height==0)return Legacy; if(width==1920&&height==1080)return FullHd; throw new IOException("Bildschirmgrenze der Gegenstelle ungültig.");}
 /// <summary>
 /// Scale is capped at 1, so 2560×1440 into 1280×720 gives 0.5. The input is disposed when resized,
 /// so callers must use the returned bitmap.
 /// </summary>
 public static Bitmap Limit(Bitmap image,Size maximum){double scale=Math.Min(1.0,Math.Min(maximum.Width/(double)image.Width,maximum.Height/(double)image.Height)); if(scale==1.0)return image; using(image) return new Bitmap(image,new Size(Math.Max(1,(int)(image.Width*scale)),Math.Max(1,(int)(image.Height*scale))));} 
 /// <summary>
 /// On the too-large error the ref maximum drops to legacy and a copy is shrunk, leaving the
 /// caller's image intact; motion is dropped.
 /// </summary>
 public static string Encode(RemoteHelpDragPreviewEncoder encoder,string session,long sequence,Bitmap image,long now,Point? motion,ref Size maximum){try{return encoder.Encode(session,sequence,image,now,motion);}catch(IOException e)when(e.Message=="Bildschirmupdate zu groß." && (image.Width>1280 || image.Height>720)){maximum=Legacy;encoder.Reset();using(var legacy=Limit(new Bitmap(image),Legacy))return encoder.Encode(session,sequence,legacy,now,null);}}
}
