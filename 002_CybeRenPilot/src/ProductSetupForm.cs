/*
 * A first-run setup window that makes the user accept the bundled third-party licenses before it
 * installs, updates or recovers the product. It runs the setup in-process when already elevated,
 * or through a separate worker otherwise, and shows the worker's status text as it arrives. The
 * constructor picks one of three wordings from the current upgrade profile or a preview flag. It
 * builds the controls at fixed positions, then moves them into a scrolling single-column stack
 * whose wrap widths are recomputed on every resize. Install reuses one button for start, retry,
 * close and launch by checking its caption, and a working flag blocks closing and second starts.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Security.Principal;
using System.IO;

namespace CybeRen.Pilot;

/// <summary>Mandatory product-only first-run gate; no VHCI, driver-repair, or proof controls are reachable.</summary>
public sealed class ProductSetupForm : Form
{
    /// <summary>
    /// recovery and fresh choose the wording; previewOnly shows the window but makes Install return
    /// before doing anything.
    /// </summary>
    readonly bool broker,fresh,previewOnly,recovery;
    readonly string ownerSid;
    readonly Label state;
    readonly ModernButton install;readonly CheckBox license;readonly Label heading,intro;readonly LinkLabel read;
    readonly ProgressBar progress;bool working;
    public ProductSetupForm(bool broker=false,string? ownerSid=null,bool? previewFresh=null)
    {this.broker=broker;recovery=previewFresh is null&&UpgradeProfile234.Current.IsRecovery;
        fresh=previewFresh??UpgradeProfile234.Current.IsFresh;previewOnly=previewFresh.HasValue;
        // In preview the owner SID becomes empty and no Windows identity is queried; otherwise the
        // current user's SID is later handed to the installer or worker.
        this.ownerSid=ownerSid??(previewOnly?"":WindowsIdentity.GetCurrent().User!.Value);
        Text="NORNEVEL USB Connect · Setup "+ProductSetup.Version;ClientSize=new Size(810,580);
        BackColor=Style.Canvas;StartPosition=FormStartPosition.CenterScreen;
        Font=Style.Font(10);AutoScaleDimensions=new SizeF(96,96);AutoScaleMode=AutoScaleMode.Dpi;
        var brand=Style.Text("MIVATIA  /  USB CONNECT",37,29,730,40,17,true,Style.Blue);Controls.Add(brand);
        // Recovery takes precedence over fresh here and in every other caption choice, so a
        // recovery profile always gets recovery wording.
        heading=Style.Text(recovery?"Vorhandene Kopplung wiederherstellen.":fresh?"Installieren. Verbinden. Loslegen.":"Aktualisieren. Weiterarbeiten.",37,98,730,49,25,true);
        Controls.Add(heading);
        intro=Style.Text(recovery?"Der Hintergrunddienst wurde entfernt. Deine geschützte Kopplung ist noch vorhanden.\nDie Wiederherstellung verwendet deine bisherigen Schlüssel und Einstellungen.":
            fresh?"Neuen Rechner einrichten. Danach mit dem Code aus deinem Kundenportal koppeln.\nEine vorhandene Installation wird automatisch als Update erkannt.":
            broker?"Geschützter Hintergrundbetrieb für die Betreiberverwaltung.":
            "Vorhandene Installation aktualisieren. Kopplung und Einstellungen bleiben erhalten.\nApp und USB-Verbindungen können während der Vorbereitung weiterlaufen.",
            39,159,725,64,11,false,Style.Muted);Controls.Add(intro);
        var box=new SoftPanel{Left=38,Top=245,Width=734,Height=115};Controls.Add(box);
        box.Controls.Add(Style.Text(fresh?"Alles für deinen neuen Rechner.":"Deine Kopplung bleibt erhalten.",21,16,680,30,13,true));
        box.Controls.Add(Style.Text(recovery?"Nur USB Connect wird wieder eingerichtet. Kopplung und Identität bleiben erhalten.\nGemeinsame USB-Treiber und Schutzprogramme werden nicht verändert.":
            fresh?"App, Hintergrunddienst und benötigte USB-Treiber werden eingerichtet.\nDie Einrichtung startet Windows nicht automatisch neu.":
            "Der neue Hintergrunddienst wird für den nächsten Windows-Neustart vorbereitet.\nTreiber und Schutzprogramme bleiben unverändert.",21,56,680,48,10,false,Style.Muted));
        license=new CheckBox{Left=40,Top=383,Width=680,Height=27,Text="Ich habe die enthaltenen Drittanbieter-Lizenzen gelesen und akzeptiere sie.",
            Font=Style.Font(9)};Controls.Add(license);
        read=new LinkLabel{Text="Lizenzen lesen",Left=40,Top=416,Width=200};
        // The viewer joins four embedded resources, decoded as UTF-8 and separated by blank lines,
        // into one read-only text box in a modal dialog owned by this form.
        read.LinkClicked+=(_,_)=>{using var form=new Form{Text="Enthaltene Komponenten",ClientSize=new Size(760,570),StartPosition=FormStartPosition.CenterParent};
            form.Controls.Add(new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,
                Text=System.Text.Encoding.UTF8.GetString(ProductSetup.Resource("LicenseServer"))+"\r\n\r\n"+
                     System.Text.Encoding.UTF8.GetString(ProductSetup.Resource("LicenseClient"))+"\r\n\r\n"+
                     System.Text.Encoding.UTF8.GetString(ProductSetup.Resource("LicenseWebView"))+"\r\n\r\n"+
                     System.Text.Encoding.UTF8.GetString(ProductSetup.Resource("NoticeWebView"))});
            form.ShowDialog(this);};Controls.Add(read);
        // Starts hidden in marquee mode; ShowProgressStage reveals it while setup runs.
        progress=new ProgressBar{Left=40,Top=399,Width=730,Height=18,Style=ProgressBarStyle.Marquee,Visible=false};Controls.Add(progress);
        state=Style.Text("Windows bestätigt auch den getrennten Statusmelder: Er meldet nur Einrichtung und Zeitpunkt ans Portal; USB-Verbindungen laufen weiter.",40,454,730,39,9,false,Style.Muted);
        Controls.Add(state);
        // Starts disabled; only the license checkbox handler below can enable it before setup
        // begins.
        install=new ModernButton{Text=recovery?"Jetzt wiederherstellen":fresh?"Jetzt installieren":"Jetzt aktualisieren",Left=40,Top=510,Width=730,Enabled=false};
        Controls.Add(install);
        // The button stays off while setup runs even if the box is toggled, which keeps a second
        // Install from starting.
        license.CheckedChanged+=(_,_)=>install.Enabled=license.Checked&&!working;
        install.Click+=async(_,_)=>await Install();
        // Closing is refused while setup is running.
        FormClosing+=(_,e)=>{if(working)e.Cancel=true;};
        var viewport=new Panel{Dock=DockStyle.Fill,AutoScroll=true};var stack=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,
            ColumnCount=1,Padding=new Padding(32,24,32,24)};stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        // The array order is the vertical order in the stack; each control is taken off the form
        // and re-added docked to the top of the table.
        Control[] rows=[brand,heading,intro,box,license,read,progress,state,install];
        foreach(var row in rows){Controls.Remove(row);row.Dock=DockStyle.Top;row.Margin=new Padding(0,0,0,16);
            if(row is Label label){label.AutoSize=true;label.AutoEllipsis=false;}
            stack.Controls.Add(row);}
        viewport.Controls.Add(stack);Controls.Add(viewport);viewport.BringToFront();
        // Arrange resizes labels, which resizes the stack and raises SizeChanged again; this flag
        // stops that re-entry from recursing.
        bool arranging=false;
        // dp converts 96-dpi design units to pixels, e.g. at 144 dpi the scale is 1.5, so dp(28)
        // gives 42.
        void Arrange(){if(arranging)return;arranging=true;try{float scale=this.Dpi()/96f;int dp(int value)=>(int)Math.Round(value*scale);
            // Wrap width is the viewport width minus stack padding and a 20-unit allowance, with a
            // floor of 250; at 96 dpi with an 810-pixel viewport: 810 − 56 − 20 = 734.
            stack.Padding=new Padding(dp(28),dp(22),dp(28),dp(22));int wide=Math.Max(dp(250),viewport.ClientSize.Width
                -stack.Padding.Horizontal-dp(20));foreach(var label in rows.OfType<Label>()){label.MaximumSize=new Size(wide,0);
                    label.MinimumSize=new Size(0,label.Font.Height+dp(6));}
            // The panel's labels are placed by hand: each is measured at the available width,
            // given that height plus 4, and the next starts 8 below it.
            int y=dp(16);foreach(var label in box.Controls.OfType<Label>()){label.AutoEllipsis=false;
                label.SetBounds(dp(20),y,Math.Max(dp(100),wide-dp(40)),1);
                var h=label.GetPreferredSize(new Size(label.Width,0)).Height;label.Height=h+dp(4);y=label.Bottom+dp(8);}
            // The panel grows to the last label plus 12. The checkbox height is measured with word
            // wrap, because the checkbox does not grow with wrapped text.
            box.Height=y+dp(12);license.Height=TextRenderer.MeasureText(license.Text,license.Font,
                new Size(Math.Max(dp(100),wide-dp(30)),0),TextFormatFlags.WordBreak).Height+dp(12);
            install.Height=Math.Max(dp(42),install.Font.Height+dp(16));state.MaximumSize=new Size(wide,0);}
            finally{arranging=false;}}
        viewport.SizeChanged+=(_,_)=>Arrange();stack.SizeChanged+=(_,_)=>Arrange();
        // On first display the window is shrunk to fit the screen's working area, then laid out
        // once.
        Shown+=(_,_)=>{var wa=Screen.FromControl(this).WorkingArea;Size=new Size(Math.Min(Width,wa.Width),Math.Min(Height,wa.Height));Arrange();};
    }
    /// <summary>Shows the completed 2.4.1 update state after the personal shortcuts were updated.</summary>
    public void ShowPrepared241()
    {license.Visible=false;read.Visible=false;progress.Visible=true;progress.Style=ProgressBarStyle.Continuous;progress.Value=100;
        heading.Text="Update vorbereitet. Verknüpfungen aktualisiert.";intro.Text=
            "Die neue Oberfläche ist schon ohne Windows-Neustart nutzbar.\n"+
            "Im Infobereich zuerst ‚Oberfläche beenden‘ wählen und dann\n‚NORNEVEL USB Connect‘ über die neue Verknüpfung öffnen.";
        state.Text="Der bisherige USB-Hintergrunddienst und die Verbindung laufen weiter.\nDer neue Dienst wird beim nächsten geplanten Windows-Neustart aktiv.";
        install.Text="Schließen · Windows-Neustart später";install.Enabled=true;}
    /// <summary>Switches the form to the running-setup stage while the Windows approval is pending.</summary>
    public void ShowProgressStage(){license.Visible=false;read.Visible=false;progress.Visible=true;
        heading.Text="USB Connect wird eingerichtet.";intro.Text=
            "Dieses Fenster bleibt bis zum Abschluss geöffnet.\nBitte bestätige die Windows-Freigabe, falls sie erscheint.";
        install.Text="Einrichtung läuft …";install.Enabled=false;state.Text="Windows-Freigabe wird vorbereitet …";}
    async Task Install()
    {if(install.Text.StartsWith("Schließen",StringComparison.Ordinal)){Close();return;}
        if(install.Text=="USB Connect öffnen"){Process.Start(new ProcessStartInfo(ProductSetup.ApplicationFile,
            broker?"--operator":""){UseShellExecute=true});Close();return;}
        // Ignores clicks while setup runs or the license is unchecked; a preview never installs.
        if(!license.Checked||working)return;
        if(previewOnly)return;
        working=true;install.Enabled=false;license.Enabled=false;
        ShowProgressStage();
        try{
            // One 15-minute token bounds both the in-process and the worker path.
            using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(15));
            // Status messages are posted to the UI thread with BeginInvoke, so the callback works
            // whichever thread reports them.
            bool restart;if(ServicePaths.Admin){restart=await ProductSetup.Install(ownerSid,broker,message=>BeginInvoke(()=>state.Text=message),timeout.Token);}
            else{var result=await SetupWorker.Start(ownerSid,broker,message=>BeginInvoke(()=>state.Text=message),timeout.Token);
                // A non-empty worker error is turned into an exception so it takes the same
                // failure path as an in-process error.
                if(result.Error.Length>0)throw new IOException(result.Error);restart=result.Restart;}
            // Heading choice: a restart gives the fresh or update wording, no restart gives the
            // recovery wording, else the plain done wording.
            progress.Style=ProgressBarStyle.Continuous;progress.Value=100;heading.Text=restart?
                fresh?"Installiert. Neustart erforderlich.":"Update vorbereitet.":
                recovery?"Kopplung wiederhergestellt.":"Alles bereit.";
            intro.Text=restart?
                fresh?"Du kannst dieses Fenster schließen und Windows später neu starten.\nEs wird kein Neustart automatisch ausgeführt.":
                "App und USB-Verbindung laufen weiter. Die neue Version wird beim nächsten\nWindows-Neustart aktiv. Kopplung und Einstellungen bleiben erhalten.":
                fresh?"Die Einrichtung ist abgeschlossen.\nÖffne USB Connect und kopple den neuen Rechner.":
                recovery?"Die Wiederherstellung ist abgeschlossen.\nDeine bisherige Kopplung ist wieder verfügbar.":
                "Das Update ist abgeschlossen.\nDeine vorhandene Kopplung bleibt erhalten.";
            // With a restart the caption starts with the close prefix; without one it exactly
            // matches the launch caption checked at the top of Install.
            install.Text=restart?"Schließen · Neustart später durchführen":"USB Connect öffnen";
            // For an update that needs a restart, personal shortcuts are updated and
            // ShowPrepared241 overwrites the texts set just above. A note is added if any shortcut
            // was skipped.
            if(restart&&!fresh){var shortcuts=ShortcutUpgrade241.Personal(ownerSid,UpgradeProfile234.Current,ProductSetup.ApplicationFile);
                ShowPrepared241();if(shortcuts.Skipped>0)state.Text+="\nEinzelne persönliche Verknüpfungen bitte prüfen; die neue Standardverknüpfung ist bereit.";}
            install.Enabled=true;
        }catch(Exception e){
            // The last status message is saved before it is overwritten, so the details dialog
            // shows it above the full exception text.
            var previous=state.Text;progress.Visible=false;
            heading.Text="Einrichtung angehalten.";intro.Text="Die Einrichtung wurde nicht abgeschlossen.\nDu kannst die Details prüfen und es erneut versuchen.";
            state.Text="Einrichtung angehalten: "+e.Message;
            using var form=new Form{Text="Einrichtung angehalten · "+ProductSetup.Version,ClientSize=new Size(760,420),StartPosition=FormStartPosition.CenterParent};
            form.Controls.Add(new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,Dock=DockStyle.Fill,WordWrap=false,
                Text=previous+"\r\n\r\n"+e});
            var ok=new Button{Text="Schließen",Dock=DockStyle.Bottom,Height=40,DialogResult=DialogResult.OK};
            form.Controls.Add(ok);form.AcceptButton=ok;form.ShowDialog(this);
            // The retry caption matches neither special caption, so the next click runs setup
            // again; the license controls return so the guard at the top can pass.
            install.Text="Erneut versuchen";install.Enabled=true;license.Enabled=true;license.Visible=true;read.Visible=true;
        }finally{working=false;}
    }
}
