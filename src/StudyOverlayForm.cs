/*
 * Shows a borderless flashcard window that steps through the words of one study bank. LoadBank
 * builds a queue from the current bank's words not yet marked known, shuffling it if random order
 * is on. ShowWord displays queue[qi], Reveal adds the meaning, and Answer records the result in
 * the shared StudyData, saves it through Store and advances qi. Font size and name are kept in the
 * same StudyData and reapplied to the labels on every change. After each move or resize, a 350 ms
 * timer samples the screen around the window and uses the median colour as both background and
 * transparency key, so the background shows through and the text contrasts with it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace EldaBex {
    public class StudyOverlayForm : Form {
        /// <summary>
        /// queue holds the words of the current round and qi indexes into it; qi equal to
        /// queue.Count means the round is finished. textColor is set by ApplyBlend and is also read
        /// by MakeLabel when each label is created.
        /// </summary>
        private MainForm owner; private StudyData data; private List<StudyBank> banks; private StudyBank bank; private List<StudyWord> queue=new List<StudyWord>(); private int qi; private bool revealed; private Color keyColor=Color.White, textColor=Color.Black; private Timer blendTimer, answerTimer;
        private Label status,progress,word,phonetic,meaning,example,drag,show,unknown,know,more,closeBox;
        public StudyOverlayForm(MainForm main) {
            owner=main; data=Store.LoadStudy(); banks=StudyBank.LoadAll();
            // TopMost follows the owner's setting and is false when no owner is passed.
            FormBorderStyle=FormBorderStyle.None; ShowInTaskbar=false; StartPosition=FormStartPosition.Manual; ClientSize=new Size(500,190); BackColor=Color.White; Text="新建文本文档.txt"; KeyPreview=true; DoubleBuffered=true; Font=new Font("微软雅黑",9F); TopMost=main!=null && main.S.AlwaysOnTop;
            BuildUI(); ApplyFontScale();
            // The tick stops the timer, so restarting it through ArmBlend debounces: ApplyBlend
            // runs only 350 ms after the last move or resize.
            blendTimer=new Timer(); blendTimer.Interval=350; blendTimer.Tick+=delegate { blendTimer.Stop(); ApplyBlend(); };
            // One-shot timer that Answer starts when a word was answered before its meaning was
            // shown, so the meaning stays visible for a second before ShowWord moves on.
            answerTimer=new Timer(); answerTimer.Interval=1000; answerTimer.Tick+=delegate { answerTimer.Stop(); ShowWord(); };
            FormClosed+=delegate { try { if(answerTimer!=null) answerTimer.Stop(); if(blendTimer!=null) blendTimer.Stop(); } catch {} };
            MouseWheel+=FontWheel;
            // LoadBank must run after BuildUI because ShowWord writes into the labels.
            LoadBank();
            // Placement comes before ApplyBlend so the pixels are sampled around the final
            // position; WDA_EXCLUDEFROMCAPTURE asks Windows to leave this window out of screen
            // captures, and any failure is ignored.
            Shown+=delegate { PlaceNearOwner(); ApplyBlend(); if(main!=null && main.S.CaptureProtect) { try { Native.SetWindowDisplayAffinity(Handle,Native.WDA_EXCLUDEFROMCAPTURE); } catch {} } Activate();};
            Move+=delegate { ArmBlend(); }; Resize+=delegate { ArmBlend(); }; Activated+=delegate { RefreshFromStore(); };
            // KeyPreview lets the form see these keys first: Esc or Alt+S hides rather than
            // closes, Space reveals, 1 and 2 answer unknown and known, and Ctrl with plus or minus
            // changes the font by 10 percentage points.
            KeyDown+=delegate(object s,KeyEventArgs e){ if(e.KeyCode==Keys.Escape || (e.Alt && e.KeyCode==Keys.S)) { Hide(); e.Handled=true; } else if(e.KeyCode==Keys.Space) { Reveal(); e.Handled=true; } else if(e.KeyCode==Keys.D1 || e.KeyCode==Keys.NumPad1) { Answer(false); e.Handled=true; } else if(e.KeyCode==Keys.D2 || e.KeyCode==Keys.NumPad2) { Answer(true); e.Handled=true; } else if(e.Control && e.KeyCode==Keys.Oemplus) { AdjustFont(10); e.Handled=true; } else if(e.Control && e.KeyCode==Keys.OemMinus) { AdjustFont(-10); e.Handled=true; } };
        }
        /// <summary>
        /// Adding WS_EX_TOOLWINDOW and clearing WS_EX_APPWINDOW keeps the window off the taskbar
        /// and out of Alt+Tab; SWP_FRAMECHANGED, with move, size and z-order suppressed, makes the
        /// new style take effect.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); try { int ex=Native.GetWindowLong(Handle,Native.GWL_EXSTYLE); ex|=Native.WS_EX_TOOLWINDOW; ex&=~Native.WS_EX_APPWINDOW; Native.SetWindowLong(Handle,Native.GWL_EXSTYLE,ex); Native.SetWindowPos(Handle,IntPtr.Zero,0,0,0,0,Native.SWP_NOMOVE|Native.SWP_NOSIZE|Native.SWP_NOZORDER|Native.SWP_NOACTIVATE|Native.SWP_FRAMECHANGED); } catch {} }
        private void BuildUI() {
            status=MakeLabel(10,7,140,18,8.5F,false);
            progress=MakeLabel(300,7,145,18,8.5F,false); progress.TextAlign=ContentAlignment.MiddleRight;
            word=MakeLabel(14,25,472,46,25F,true);
            phonetic=MakeLabel(15,72,470,18,9F,false);
            meaning=MakeLabel(15,92,470,38,11.5F,false);
            example=MakeLabel(15,132,470,16,8.5F,false);
            show=ActionLabel("显示释义",14,154,92); show.Click+=delegate { Reveal(); };
            unknown=ActionLabel("不认识",114,154,84); unknown.Click+=delegate { Answer(false); };
            know=ActionLabel("认识",206,154,70); know.Click+=delegate { Answer(true); };
            more=ActionLabel("⋯",284,154,30); more.Click+=delegate { ShowMenu(); };
            closeBox=ActionLabel("×",470,3,26); closeBox.TextAlign=ContentAlignment.MiddleCenter; closeBox.Cursor=Cursors.Hand; closeBox.Click+=delegate { Close(); };
            // Only the text labels start a drag, so clicks on the action labels still reach their
            // handlers.
            AttachDrag(word); AttachDrag(phonetic); AttachDrag(meaning); AttachDrag(example); AttachDrag(status); AttachDrag(progress);
            MouseDown+=DragWindow;
            drag=MakeLabel(440,4,28,24,11F,true); drag.Text="≡"; drag.TextAlign=ContentAlignment.MiddleCenter; drag.BackColor=Color.Transparent; drag.Cursor=Cursors.SizeAll;
            // Releasing capture and sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat
            // the press as a title-bar press and run its own move loop.
            drag.MouseDown+=delegate { Native.ReleaseCapture(); Native.SendMessage(Handle,Win.WM_NCLBUTTONDOWN,(IntPtr)Win.HTCAPTION,IntPtr.Zero); };
            drag.MouseUp+=delegate { ArmBlend(); };
            // One menu is shared by the form and the three main text labels. Toggling the order
            // saves the flag and reloads the bank, which restarts the queue at its first word.
            ContextMenuStrip menu=new ContextMenuStrip(); menu.Items.Add(Item("显示释义",delegate { Reveal(); })); menu.Items.Add(Item("不认识",delegate { Answer(false); })); menu.Items.Add(Item("认识",delegate { Answer(true); })); menu.Items.Add(new ToolStripSeparator()); menu.Items.Add(Item(data.RandomOrder?"背诵顺序：乱序":"背诵顺序：顺序",delegate { data.RandomOrder=!data.RandomOrder; Store.SaveStudy(data); LoadBank(); })); menu.Items.Add(Item("完整学习面板…",delegate { owner.ShowFullStudy(); })); menu.Items.Add(Item("字体放大（Ctrl+滚轮）",delegate { AdjustFont(10); })); menu.Items.Add(Item("字体缩小（Ctrl+滚轮）",delegate { AdjustFont(-10); })); menu.Items.Add(Item("字体：微软雅黑",delegate { SetFontName("微软雅黑"); })); menu.Items.Add(Item("字体：宋体",delegate { SetFontName("宋体"); })); menu.Items.Add(Item("字体：楷体",delegate { SetFontName("楷体"); })); menu.Items.Add(Item("隐藏",delegate { Hide(); })); menu.Items.Add(Item("关闭小窗",delegate { Close(); })); ContextMenuStrip=menu; word.ContextMenuStrip=menu; meaning.ContextMenuStrip=menu; phonetic.ContextMenuStrip=menu;
        }
        /// <summary>
        /// Each label forwards wheel events to FontWheel, so Ctrl+wheel works over any label; the
        /// fonts set here are later replaced by ApplyFontScale.
        /// </summary>
        private Label MakeLabel(int x,int y,int w,int h,float size,bool bold) { Label l=new Label(); l.AutoSize=false; l.SetBounds(x,y,w,h); l.BackColor=Color.Transparent; l.ForeColor=textColor; l.Font=new Font("微软雅黑",size,bold?FontStyle.Bold:FontStyle.Regular); l.TextAlign=ContentAlignment.MiddleLeft; l.MouseWheel+=FontWheel; Controls.Add(l); return l; }
        private Label ActionLabel(string text,int x,int y,int w) { Label l=MakeLabel(x,y,w,22,9.5F,false); l.Text=text; l.Cursor=Cursors.Hand; return l; }
        private void AttachDrag(Control c) { if(c==null) return; c.Cursor=Cursors.SizeAll; c.MouseDown+=DragWindow; }
        private void DragWindow(object sender,MouseEventArgs e) { if(e.Button!=MouseButtons.Left) return; Native.ReleaseCapture(); Native.SendMessage(Handle,Win.WM_NCLBUTTONDOWN,(IntPtr)Win.HTCAPTION,IntPtr.Zero); }
        private static ToolStripMenuItem Item(string text,EventHandler click) { ToolStripMenuItem i=new ToolStripMenuItem(text); i.Click+=click; return i; }
        /// <summary>
        /// Fisher–Yates shuffle: for a list of three, i=2 swaps with a random index in 0..2, then
        /// i=1 swaps with one in 0..1.
        /// </summary>
        private static void Shuffle(List<StudyWord> list) { Random r=new Random(); for(int i=list.Count-1;i>0;i--) { int j=r.Next(i+1); StudyWord t=list[i]; list[i]=list[j]; list[j]=t; } }
        /// <summary>
        /// Picks the bank whose name matches data.CurrentBank, ignoring case, and otherwise the
        /// first bank; bank stays null only when there are none.
        /// </summary>
        private void LoadBank() {
            bank=null;
            for(int i=0;i<banks.Count;i++) {
                if(string.Equals(banks[i].Name,data.CurrentBank,StringComparison.OrdinalIgnoreCase)) { bank=banks[i]; break; }
            }
            if(bank==null && banks.Count>0) bank=banks[0];
            queue.Clear();
            if(bank!=null) {
                foreach(StudyWord w in bank.Words) {
                    StudyRecord rec=data.Find(bank.Name,w.Word);
                    // Answer writes Status 2 for a known word and 1 for an unknown one, so only
                    // known words are left out; words with no record are queued.
                    if(rec==null || rec.Status!=2) queue.Add(w);
                }
                // When every word is already known, the whole bank is queued so a round is never
                // empty.
                if(queue.Count==0) queue.AddRange(bank.Words);
                if(data.RandomOrder) Shuffle(queue);
                // Stores the fallback bank's name so later loads match it directly.
                if(!string.Equals(data.CurrentBank,bank.Name,StringComparison.OrdinalIgnoreCase)) { data.CurrentBank=bank.Name; Store.SaveStudy(data); }
            }
            qi=0; ShowWord();
        }
        private void ShowWord() {
            revealed=false; show.Text="显示释义"; show.Enabled=true; know.Enabled=true; unknown.Enabled=true;
            // With no bank, the buttons stay enabled, but Reveal and Answer return at once.
            if(bank==null) { status.Text="没有词库"; word.Text="请打开完整学习面板导入词库"; phonetic.Text=""; meaning.Text=""; example.Text=""; return; }
            // At the end of a round, the show button restarts: Reveal sees qi past the queue and
            // reloads the bank through SelectBank.
            if(qi>=queue.Count) { status.Text="本轮完成"; word.Text="✓"; phonetic.Text=""; meaning.Text="这一轮过完了，点「显示释义」再来一轮。"; example.Text=""; revealed=true; show.Enabled=true; return; }
            StudyWord w=queue[qi]; StudyRecord rec=data.Find(bank.Name,w.Word);
            // A word counts as new when it has no record or its Status is 0.
            status.Text=(rec==null || rec.Status==0)?"新词":"复习"; word.Text=w.Word; phonetic.Text=w.Phonetic; meaning.Text="点击「显示释义」开始"; example.Text=""; UpdateStats();
        }
        /// <summary>
        /// Shows the count from data.Known over the bank size, e.g. "37 / 500".
        /// </summary>
        private void UpdateStats() { if(bank==null) { progress.Text=""; return; } int known=data.Known(bank.Name); progress.Text=known+" / "+bank.Words.Count; }
        private void Reveal() {
            if(bank==null) return;
            if(qi>=queue.Count) { SelectBank(bank.Name); return; }
            if(revealed) return;
            StudyWord w=queue[qi]; meaning.Text=w.Meaning; example.Text=w.Example; revealed=true;
            show.Text="释义已显示"; show.Enabled=false; know.Enabled=true; unknown.Enabled=true;
        }
        /// <summary>
        /// Answering before reveal first shows the meaning, then holds it for a second before the
        /// next word.
        /// </summary>
        private void Answer(bool known) {
            // While the answered word's meaning is held for a second, keys and the menu answer
            // nothing, as the disabled buttons do.
            if(bank==null || qi>=queue.Count || answerTimer.Enabled) return;
            bool wasHidden=!revealed;
            if(wasHidden) Reveal();
            StudyWord w=queue[qi]; StudyRecord rec=data.Ensure(bank.Name,w.Word);
            // Seen grows on every answer and Wrong only on unknown; Last uses minute precision.
            rec.Status=known?2:1; rec.Seen++; if(!known) rec.Wrong++; rec.Last=DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            data.TouchToday(); data.TodayCount++; Store.SaveStudy(data);
            // qi advances before the delay, so the timer's ShowWord shows the next word, or the
            // end-of-round screen when qi reaches queue.Count.
            qi++;
            // Stop then Start gives a full second from this answer.
            if(wasHidden) { status.Text="已记录 · 1 秒后下一个"; know.Enabled=false; unknown.Enabled=false; answerTimer.Stop(); answerTimer.Start(); } else ShowWord();
        }
        private void SelectBank(string name) { data.CurrentBank=name; Store.SaveStudy(data); LoadBank(); }
        /// <summary>
        /// Clamps the stored percentage to 80–140: 200 becomes 1.4, and 0 becomes 0.8; with no data
        /// the scale is 1.0.
        /// </summary>
        private float FontScale() { int pct=data==null?100:data.FontScale; if(pct<80) pct=80; if(pct>140) pct=140; return pct/100F; }
        /// <summary>
        /// Acts only while Ctrl is held; marking the event handled keeps the wheel from also
        /// scrolling a parent.
        /// </summary>
        private void FontWheel(object sender,MouseEventArgs e) { if((ModifierKeys & Keys.Control)==0) return; AdjustFont(e.Delta>0?10:-10); HandledMouseEventArgs h=e as HandledMouseEventArgs; if(h!=null) h.Handled=true; }
        private string FontName() { string f=data==null?"":data.FontName==null?"":data.FontName.Trim(); return f.Length==0?"微软雅黑":f; }
        /// <summary>
        /// Base sizes match those in BuildUI, times the scale; at 1.2 the word is 30 pt. closeBox
        /// and drag keep their fonts.
        /// </summary>
        private void ApplyFontScale() { float s=FontScale(); string f=FontName(); if(word!=null) word.Font=new Font(f,25F*s,FontStyle.Bold); if(phonetic!=null) phonetic.Font=new Font(f,9F*s,FontStyle.Regular); if(meaning!=null) meaning.Font=new Font(f,11.5F*s,FontStyle.Regular); if(example!=null) example.Font=new Font(f,8.5F*s,FontStyle.Regular); if(status!=null) status.Font=new Font(f,8.5F*s,FontStyle.Regular); if(progress!=null) progress.Font=new Font(f,8.5F*s,FontStyle.Regular); if(show!=null) show.Font=new Font(f,9.5F*s,FontStyle.Regular); if(unknown!=null) unknown.Font=new Font(f,9.5F*s,FontStyle.Regular); if(know!=null) know.Font=new Font(f,9.5F*s,FontStyle.Regular); if(more!=null) more.Font=new Font(f,9.5F*s,FontStyle.Regular); }
        private void SetFontName(string name) { if(data==null) return; data.FontName=name; Store.SaveStudy(data); ApplyFontScale(); }
        /// <summary>
        /// A stored value of 0 or less starts from 100; 140+10 stays at 140.
        /// </summary>
        private void AdjustFont(int delta) { if(data==null) return; int pct=data.FontScale<=0?100:data.FontScale; pct=Math.Max(80,Math.Min(140,pct+delta)); data.FontScale=pct; Store.SaveStudy(data); ApplyFontScale(); }
        /// <summary>
        /// Builds a new menu on each click, so the bank list, the ● on the current bank and the
        /// order label reflect the present state.
        /// </summary>
        private void ShowMenu() {
            ContextMenuStrip menu=new ContextMenuStrip();
            ToolStripMenuItem switchItem=new ToolStripMenuItem("换词库");
            foreach(StudyBank b in banks) { ToolStripMenuItem it=new ToolStripMenuItem((string.Equals(b.Name,bank==null?"":bank.Name,StringComparison.OrdinalIgnoreCase)?"● ":"   ")+b.Name+" ("+b.Words.Count+")"); it.Click+=delegate { SelectBank(b.Name); }; switchItem.DropDownItems.Add(it); }
            menu.Items.Add(switchItem);
            menu.Items.Add(Item(data.RandomOrder?"背诵顺序：乱序":"背诵顺序：顺序",delegate { data.RandomOrder=!data.RandomOrder; Store.SaveStudy(data); LoadBank(); }));
            menu.Items.Add(Item("完整学习面板 / 导入词库…",delegate { Hide(); owner.ShowFullStudy(); }));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Item("隐藏到托盘",delegate { owner.HideToTray(); }));
            menu.Items.Add(Item("返回阅读",delegate { Hide(); }));
            menu.Show(more,new Point(0,more.Height));
        }
        // owner（完整学习面板）重新加载词库后，让小窗跟着同步，不用关掉重开
        private void RefreshFromStore() {
            // An empty reload is ignored and the current banks are kept.
            List<StudyBank> fresh=StudyBank.LoadAll();
            if(fresh.Count==0) return;
            bool same = fresh.Count==banks.Count;
            // Banks count as unchanged only if names (ignoring case) and word counts match
            // position by position.
            if(same) { for(int i=0;same && i<fresh.Count;i++) { if(!string.Equals(fresh[i].Name,banks[i].Name,StringComparison.OrdinalIgnoreCase) || fresh[i].Words.Count!=banks[i].Words.Count) same=false; } }
            if(same) return;
            // StudyData is reloaded too and the queue restarts; every change here is saved at
            // once, so the stored copy is current.
            banks=fresh; data=Store.LoadStudy(); LoadBank();
        }
        /// <summary>
        /// Aligns the right edges with the owner and sits 8 px above it, or 8 px below if that
        /// crosses the top of the work area; the result is clamped into the work area of the screen
        /// under the cursor. Example: owner Top 100, height 190 gives y = -98, so the window moves
        /// below the owner.
        /// </summary>
        private void PlaceNearOwner() { Rectangle wa=Screen.FromPoint(Cursor.Position).WorkingArea; int x=40,y=40; if(owner!=null && owner.Visible) { x=owner.Right-Width; y=owner.Top-Height-8; if(y<wa.Top) y=owner.Bottom+8; } if(x<wa.Left) x=wa.Left; if(y<wa.Top) y=wa.Top; if(x+Width>wa.Right) x=wa.Right-Width; if(y+Height>wa.Bottom) y=wa.Bottom-Height; Location=new Point(x,y); }
        private void ArmBlend() { if(blendTimer==null) return; blendTimer.Stop(); blendTimer.Start(); }
        /// <summary>
        /// Luminance of 150 or more selects near-black text, otherwise white. Because BackColor
        /// equals TransparencyKey, the background is see-through; errors keep the previous colours.
        /// </summary>
        private void ApplyBlend() { try { keyColor=SampleAround(); textColor=Luminance(keyColor)>=150?Color.FromArgb(24,24,24):Color.White; BackColor=keyColor; TransparencyKey=keyColor; foreach(Control c in Controls) { Label l=c as Label; if(l!=null && l!=drag) l.ForeColor=textColor; } status.ForeColor=textColor; progress.ForeColor=textColor; if(drag!=null) drag.ForeColor=textColor; } catch {} }
        private Color SampleAround() {
            Rectangle vs=SystemInformation.VirtualScreen; List<Color> samples=new List<Color>();
            // Forms a grid of up to nine points: 18 px outside each edge and along the window's
            // centre lines.
            int[] xs=new int[] { Left-18, Right+18, Left+Width/2 }; int[] ys=new int[] { Top-18, Bottom+18, Top+Height/2 };
            // Points off the virtual screen are skipped, and each remaining point is copied
            // through a 1×1 bitmap.
            for(int xi=0;xi<xs.Length;xi++) for(int yi=0;yi<ys.Length;yi++) { Point p=new Point(xs[xi],ys[yi]); if(!vs.Contains(p)) continue; try { using(Bitmap bmp=new Bitmap(1,1)) { using(Graphics g=Graphics.FromImage(bmp)) { g.CopyFromScreen(p,new Point(0,0),new Size(1,1)); } samples.Add(bmp.GetPixel(0,0)); } } catch {} }
            // With no readable point, the palette background is used.
            if(samples.Count==0) return Palette.Current.Bg;
            samples.Sort(delegate(Color a,Color b){ return Luminance(a).CompareTo(Luminance(b)); });
            // Takes the median by luminance: index 4 of 9 samples, or index 2 of 4.
            return samples[samples.Count/2];
        }
        /// <summary>
        /// Integer form of the 0.299/0.587/0.114 weights: white gives 255 and pure red gives 76.
        /// </summary>
        private static int Luminance(Color c) { return (299*c.R+587*c.G+114*c.B)/1000; }
    }
}
