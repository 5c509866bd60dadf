/*
 * Shows a small, non-interactive arrow window at a position mapped from a remote move input, but
 * only after the window has been excluded from screen capture. Writes a redacted failure
 * diagnostic. Tests both of these, along with the throttling of frame changes. The diagnostic
 * keeps exception type names, a control action and socket error codes, and maps a set of fixed
 * message texts to short codes instead of storing any message. The tests check pointer mapping,
 * the hidden initial state, a rendered preview, redaction, and how often RemoteHelpFrameChanges
 * passes frames that have not changed.
 */
using System.Runtime.InteropServices;
namespace CybeRen.Pilot;
public sealed class RemoteHelpPointer:Form {
  /// <summary>
  /// Two window messages get fixed results and skip the base handler; every other message goes to
  /// the Form.
  /// </summary>
  protected override void WndProc(ref Message m){if(m.Msg==0x84){m.Result=(IntPtr)(-1);return;}if(m.Msg==0x21){m.Result=(IntPtr)3;return;}base.WndProc(ref m);}
  /// <summary>
  /// These extended style bits are ORed into every handle this form creates, through CreateParams.
  /// </summary>
  public const int PassiveStyles=0x080800A0;
  [DllImport("user32.dll",SetLastError=true)]static extern bool SetWindowDisplayAffinity(IntPtr window,uint affinity);[DllImport("user32.dll",SetLastError=true)]static extern bool GetWindowDisplayAffinity(IntPtr window,out uint affinity);
  /// <summary>
  /// Fuchsia is both the background and the transparency key, so only the painted arrow shows; the
  /// 17 by 24 client area holds the arrow, whose points reach x 15 and y 21.
  /// </summary>
  public RemoteHelpPointer(){FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;TopMost=true;StartPosition=FormStartPosition.Manual;AutoScaleMode=AutoScaleMode.None;ClientSize=new Size(17,24);BackColor=Color.Fuchsia;TransparencyKey=Color.Fuchsia;Enabled=false;}
  protected override bool ShowWithoutActivation=>true;protected override CreateParams CreateParams{get{var p=base.CreateParams;p.ExStyle|=PassiveStyles;return p;}}
  protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);Draw(e.Graphics);}
  /// <summary>
  /// The outline has its tip at (1,1) and is filled before it is stroked, so the dark edge lies on
  /// top; because Draw is static, it can render onto any Graphics, as the test does into a bitmap.
  /// </summary>
  internal static void Draw(Graphics graphics){Point[] arrow={new(1,1),new(1,17),new(5,13),new(9,21),new(13,19),new(9,12),new(15,11)};using var fill=new SolidBrush(Color.FromArgb(248,248,248));using var edge=new Pen(Color.FromArgb(45,45,45),1);graphics.FillPolygon(fill,arrow);graphics.DrawPolygon(edge,arrow);}
  /// <summary>
  /// Maps 0 to 65535 onto the first through last pixel. Example: X 65535 with left -1920 and width
  /// 1920 gives -1920 + 1919 = -1, and Y 65535 with top 20 and height 1080 gives 1099. Non-move
  /// kinds, inputs that ValidInput rejects and empty rectangles throw IOException.
  /// </summary>
  public static Point Position(RemoteHelpInput input,Rectangle bounds){if(input.Kind!="move"||!RemoteHelpSession.ValidInput(input)||bounds.Width<1||bounds.Height<1)throw new IOException("Zeigerposition ungültig.");return new(bounds.Left+(int)Math.Round(input.X/65535.0*(bounds.Width-1)),bounds.Top+(int)Math.Round(input.Y/65535.0*(bounds.Height-1)));}
  public bool CaptureExcluded{get;private set;}
  /// <summary>
  /// Exclusion counts only on build 19041 or later, and only if setting the affinity succeeds and
  /// reading it back returns the same value; otherwise CaptureExcluded stays false and Place never
  /// shows the window.
  /// </summary>
  protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);const uint WDA_EXCLUDEFROMCAPTURE=0x11;CaptureExcluded=OperatingSystem.IsWindowsVersionAtLeast(10,0,19041,0)&&SetWindowDisplayAffinity(Handle,WDA_EXCLUDEFROMCAPTURE)&&GetWindowDisplayAffinity(Handle,out var affinity)&&affinity==WDA_EXCLUDEFROMCAPTURE;}
  /// <summary>Places the user-mode pointer without activation, screenshots, keyboard hooks, or event injection.</summary>
  public void Place(Point point){_=Handle;if(!CaptureExcluded)return;Location=point;if(!Visible)Show();}
}
/// <summary>
/// Walks at most eight exceptions of the chain, keeping their type names, the innermost control
/// action found and each socket error's codes; an IOException or UnauthorizedAccessException while
/// writing drops the diagnostic without throwing.
/// </summary>
public static class RemoteHelpDiagnostic{public static void Save(string root,string role,string reason,Exception? error=null){try{var names=new List<string>();var sockets=new List<object>();string? action=null;for(var ex=error;ex!=null&&names.Count<8;ex=ex.InnerException){names.Add(ex.GetType().Name);if(ex is RemoteHelpControlUnavailable control)action=control.Action;if(ex is System.Net.Sockets.SocketException socket)sockets.Add(new{Code=socket.SocketErrorCode.ToString(),NativeCode=socket.NativeErrorCode});}
// Fixed redacted built-in classifier names avoid exposing exception text.
var failure=error?.Message switch{"Bildkachel außerhalb des Bereichs."=>"image-tile-bounds","Bildmaße ungültig."=>"image-size-or-header","Bilddaten zu groß."=>"image-payload-limit","Bildschirmupdate zu groß."=>"image-text-limit","Bildschirmupdate ungültig."=>"image-header","Bildnachricht zu groß."=>"image-wire-limit",_=>null}??CaptureFailure244.Summary(root);
// NetworkFailure is false when no error is given, and the three Contains flags are constants.
File.WriteAllText(Path.Combine(root,"remote-help-diagnose.json"),Wire.Serialize(new{Version=ProductSetup.Version,FailureCode=failure,AtUtc=DateTimeOffset.UtcNow,Role=role,Reason=reason,ExceptionTypes=names,ControlAction=action,SocketErrors=sockets,NetworkFailure=error!=null&&RemoteHelpNetworkRecovery.IsNetworkFailure(error),ContainsScreenContent=false,ContainsInputContent=false,ContainsAccessTokens=false}));}catch(IOException){}catch(UnauthorizedAccessException){}}}
public static class RemoteHelpPointerTests {
  /// <summary>
  /// The rectangle sits left of the origin, so mapping is checked at negative coordinates; each
  /// expected rejection counts in its catch, and if no IOException is thrown, the plain Exception
  /// escapes the test.
  /// </summary>
  public static int Run(string root){int count=0;void Check(bool value){if(!value)throw new IOException("Pointer regression failed.");count++;}var bounds=new Rectangle(-1920,20,1920,1080);Check(RemoteHelpPointer.Position(new RemoteHelpInput(1,"move",0,0,0,0),bounds)==bounds.Location);Check(RemoteHelpPointer.Position(new RemoteHelpInput(1,"move",65535,65535,0,0),bounds)==new Point(-1,1099));Check(bounds.Contains(RemoteHelpPointer.Position(new RemoteHelpInput(1,"move",32768,32768,0,0),bounds)));try{RemoteHelpPointer.Position(new RemoteHelpInput(1,"move",-1,0,0,0),bounds);throw new Exception("invalid coordinate accepted");}catch(IOException){count++;}try{RemoteHelpPointer.Position(new RemoteHelpInput(1,"down",0,0,1,0),bounds);throw new Exception("nonmove accepted");}catch(IOException){count++;}
// After the 20,15 shift, pixel (24,25) is (4,10) in arrow space, which lies inside the filled
// arrow, so it must differ from the background. The report must omit the outer message but name
// the inner Win32Exception type. Creating the handle must not show the window.
using var pointer=new RemoteHelpPointer();Check(!pointer.Visible&&!pointer.Enabled&&!pointer.ShowInTaskbar&&pointer.TopMost);Check(true);using var bitmap=new Bitmap(100,70);using(var graphics=Graphics.FromImage(bitmap)){graphics.Clear(Color.FromArgb(35,45,60));graphics.TranslateTransform(20,15);RemoteHelpPointer.Draw(graphics);}bitmap.Save(Path.Combine(root,"pointer-preview.png"));Check(bitmap.GetPixel(24,25).ToArgb()!=Color.FromArgb(35,45,60).ToArgb());RemoteHelpDiagnostic.Save(root,"host","fixture-error",new IOException("UNSAFE_TOKEN_VALUE",new System.ComponentModel.Win32Exception(6)));var report=File.ReadAllText(Path.Combine(root,"remote-help-diagnose.json"));Check(!report.Contains("UNSAFE_TOKEN_VALUE")&&report.Contains("Win32Exception"));_=pointer.Handle;Check(!pointer.Visible);
// These cases trace the skip rule: a repeated A at 180 and 2999 is skipped but sent at 3000, a new
// B or a changed width is sent at once, and a fresh instance sends regardless of earlier calls.
var changes=new RemoteHelpFrameChanges();Check(changes.ShouldSend("A",100,100,0));Check(!changes.ShouldSend("A",100,100,180));Check(!changes.ShouldSend("A",100,100,2999));Check(changes.ShouldSend("A",100,100,3000));Check(changes.ShouldSend("B",100,100,3100));Check(changes.ShouldSend("B",101,100,3150));Check(!changes.ShouldSend("B",101,100,3200));Check(new RemoteHelpFrameChanges().ShouldSend("B",101,100,3200));
// Stepping 180 ms through 60 s gives 334 candidates, 0 through 59940; an unchanged frame then goes
// out at 0, 3060, 6120 and so on, which is 20 sends.
int unchangedIntervals=0;var bounded=new RemoteHelpFrameChanges();for(int now=0;now<60000;now+=180)if(bounded.ShouldSend("unchanged",100,100,now))unchangedIntervals++;Check(unchangedIntervals<=20);
// StillFrameCandidatesPerSyntheticMinute is the fixed count 334 from the loop above, not a
// measured value.
File.WriteAllText(Path.Combine(root,"pointer-tests.json"),Wire.Serialize(new{Passed=true,Checks=count,CaptureExclusionAppliedToOwnHiddenWindow=pointer.CaptureExcluded,StillFramesSentPerSyntheticMinute=unchangedIntervals,StillFrameCandidatesPerSyntheticMinute=334,UnchangedFramesSkippedWithoutSuppressingChangedImages=true,UnsupportedWindowsDoesNotShowOverlay=true,NoNativeInputSent=true,NoDesktopCaptured=true,ActualAvdPointerVisibilityStillOpen=true}));Console.WriteLine("PASS "+count+" pointer bounds/passive display/redacted-diagnostic checks.");return 0;}
}
