/*
 * Reads the AVD state of this computer through AvdDetector292.Read and shows the returned
 * AvdEnvironment292 as a headline and a block of details. It reads once while it is being built
 * and again each time the retry button is clicked. Display is the only code that changes the two
 * labels and Environment, so Environment always holds the result that is on screen.
 */
using System.Windows.Forms;
namespace CybeRen.Pilot;
/// <summary>
/// Shows what AvdDetector292 reads on this computer. It only reads; nothing is saved or sent.
/// </summary>
internal sealed class AvdProbe292:Form{
 readonly Label result=new(){AutoSize=true,Margin=new(0,0,0,8)},details=new(){AutoSize=true,Margin=new(0,0,0,16)};
 readonly Button again=new(){Text="Erneut prüfen",AutoSize=true},close=new(){Text="Schließen",AutoSize=true};
 /// <summary>
 /// Starts as null! because the constructor calls Display before it returns, so Environment is
 /// already set once a caller holds the form.
 /// </summary>
 internal AvdEnvironment292 Environment{get;private set;}=null!;
 public AvdProbe292(){
  Text="USB Connect · AVD-Erkennung";ClientSize=new(560,330);StartPosition=FormStartPosition.CenterScreen;Font=Style.Font(10);
  var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,Padding=new(24),WrapContents=false};Controls.Add(panel);
  panel.Controls.Add(new Label{Text="AVD-Erkennung dieses Rechners",AutoSize=true,Font=Style.Font(16,true)});
  panel.Controls.Add(new Label{Text="Liest nur die Windows-Registrierung. Es wird nichts geändert oder gesendet.",AutoSize=true,ForeColor=Style.Muted,Margin=new(0,6,0,14)});
  result.Font=Style.Font(12,true);var buttons=new FlowLayoutPanel{AutoSize=true,WrapContents=false};buttons.Controls.AddRange([again,close]);panel.Controls.AddRange([result,details,buttons]);
  // AcceptButton and CancelButton let Enter start a new read and Escape close the window.
  again.Click+=(_,_)=>Display(AvdDetector292.Read());close.Click+=(_,_)=>Close();AcceptButton=again;CancelButton=close;Display(AvdDetector292.Read());}
 void Display(AvdEnvironment292 e){Environment=e;
  // Any Kind other than the three known strings, including an unexpected one, falls through to the
  // "not fully readable" text.
  result.Text=e.Kind switch{"avd-agent"=>"AVD erkannt: Agent ist registriert","possible"=>"AVD möglich: Teile des Agents gefunden","none"=>"Kein AVD-Agent gefunden",_=>"Nicht vollständig lesbar"};
  static string YesNo(bool v)=>v?"ja":"nein";
  // Registered is nullable, and null is shown as a dash instead of ja or nein.
  details.Text="AVD-Agent-Schlüssel: "+YesNo(e.AgentKey)+"\nRegistriert: "+(e.Registered?.ToString()??"–")+"\nAgent Boot Loader: "+YesNo(e.BootLoader)+"\nVollständig gelesen: "+YesNo(e.ReadComplete)+"\nErgebnis: "+e.Kind+" · Version "+e.Version;}
}
