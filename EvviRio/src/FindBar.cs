using System.Drawing;
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;

namespace EvviRio;

/// <summary>
/// In-app find (Ctrl+F) for one WebView.
///
/// <para>The bar never takes keyboard focus into WebView2. Highlights are CSS named highlights.
/// Scrolling uses the overflow-capable element the match lives in. The bar's own buttons are
/// natively hit-tested, never a content-coordinate click.</para>
/// </summary>
public sealed class FindBar : TableLayoutPanel
{
    readonly TextBox _field = new();
    readonly Label _count = new();
    readonly Button _prev;
    readonly Button _next;
    readonly ToolTip _tips = new();
    /// <summary>
    /// Resolved on every call, so the bar follows whichever view is current, including one created
    /// after the bar.
    /// </summary>
    readonly Func<WebView2?> _target;
    /// <summary>
    /// Passed to the page as a CSS selector. An empty string is falsy there, so the search covers
    /// document.body.
    /// </summary>
    readonly string _scope;
    public bool IsOpen { get; private set; }
    /// <summary>Fires when the bar closes, so its host can return keyboard focus to the page.</summary>
    public Action? OnClosed;

    /// <summary>
    /// Page-side key hook. It forwards Ctrl+F and Ctrl+G (with the Shift state) to the host, so find
    /// works while the page has keyboard focus. The key is lowercased, so Shift does not change it.
    /// </summary>
    public const string KeyHook = @"
    document.addEventListener('keydown', function(e){
      if (!e.ctrlKey || e.altKey || e.metaKey) return;
      var k = (e.key || '').toLowerCase();
      if (k !== 'f' && k !== 'g') return;
      e.preventDefault(); e.stopPropagation();
      try { window.chrome.webview.postMessage({bratania:'find', key:k, shift:!!e.shiftKey}); } catch (err) {}
    }, true);";

    /// <summary>
    /// Search engine. Each search script installs it once per page, if it is not there yet.
    /// </summary>
    const string Engine = @"
    if (!window.__brataniaFind) { window.__brataniaFind = (function(){
      var HL='bratania-find', CUR='bratania-find-cur', st={q:'', ranges:[], idx:0};
      function ok(){ return !!(window.Highlight && window.CSS && CSS.highlights); }
      function style(){
        if (document.getElementById('bratania-find-style')) return;
        var s=document.createElement('style'); s.id='bratania-find-style';
        s.textContent='::highlight(bratania-find){background-color:#ffe066;color:#111}::highlight(bratania-find-cur){background-color:#ff8f1f;color:#111}';
        (document.head||document.documentElement).appendChild(s);
      }
      function drop(){
        if (ok()){ CSS.highlights.delete(HL); CSS.highlights.delete(CUR); }
        try { var s=getSelection(); if (s) s.removeAllRanges(); } catch(e){}
      }
      function blockOf(el){ return (el && el.closest('p,div,li,td,th,pre,h1,h2,h3,h4,h5,h6,blockquote,section,article,main,form,body')) || el; }
      // One entry per parent element, not per text node: a message is dozens of nodes
      // under a handful of elements, so the style/layout questions are asked once each.
      function collect(root, seen){
        var w=document.createTreeWalker(root, NodeFilter.SHOW_TEXT, { acceptNode: function(n){
          if (!n.nodeValue) return NodeFilter.FILTER_REJECT;
          var p=n.parentElement; if (!p) return NodeFilter.FILTER_REJECT;
          var v=seen.get(p);
          if (v===undefined){
            var t=p.tagName;
            var cs=getComputedStyle(p);
            v = t!=='SCRIPT' && t!=='STYLE' && t!=='NOSCRIPT' && t!=='TEXTAREA'
              && !p.closest('[hidden]')
              && cs.display!=='none' && cs.visibility!=='hidden' && cs.opacity!=='0'
              && p.getClientRects().length>0;   // also excludes a display:none ancestor
            seen.set(p, v);
          }
          return v ? NodeFilter.FILTER_ACCEPT : NodeFilter.FILTER_REJECT;
        }});
        var out=[], n; while ((n=w.nextNode())) out.push(n);
        return out;
      }
      function locate(map, off){
        var lo=0, hi=map.length-1, best=null;
        while (lo<=hi){ var mid=(lo+hi)>>1; if (map[mid].s<=off){ best=map[mid]; lo=mid+1; } else hi=mid-1; }
        if (!best) return null;
        var o=off-best.s; if (o>best.n.nodeValue.length) o=best.n.nodeValue.length;
        return {n:best.n, o:o};
      }
      function build(q, scope){
        var root=(scope && document.querySelector(scope)) || document.body;
        if (!root) return [];
        var seen=new Map(), blocks=new Map();
        var nodes=collect(root, seen), flat='', map=[], prev=null;
        for (var i=0;i<nodes.length;i++){
          var pe=nodes[i].parentElement, b=blocks.get(pe);
          if (b===undefined){ b=blockOf(pe); blocks.set(pe, b); }
          if (prev && b!==prev) flat+='\n';   // a match never spans two blocks (two messages)
          prev=b;
          map.push({n:nodes[i], s:flat.length});
          flat+=nodes[i].nodeValue;
        }
        var hay=flat.toLowerCase(), needle=q.toLowerCase(), out=[], at=hay.indexOf(needle);
        while (at!==-1 && out.length<2000){
          var a=locate(map,at), z=locate(map,at+needle.length);
          if (a && z){ try { var r=document.createRange(); r.setStart(a.n,a.o); r.setEnd(z.n,z.o); out.push(r); } catch(e){} }
          at=hay.indexOf(needle, at+needle.length);
        }
        return out;
      }
      function firstVisible(ranges){
        for (var i=0;i<ranges.length;i++){ var c=ranges[i].getBoundingClientRect(); if (c.bottom>0) return i; }
        return 0;
      }
      function paint(){
        if (!ok()) return;
        var all=new Highlight(); for (var i=0;i<st.ranges.length;i++) all.add(st.ranges[i]);
        CSS.highlights.set(HL, all);
        var cur=new Highlight(); if (st.ranges[st.idx]) cur.add(st.ranges[st.idx]);
        CSS.highlights.set(CUR, cur);
      }
      // Centre the MATCH, not the element around it: one message can be a whole page of
      // lyrics or code, and centring that block leaves the hit off screen.
      function scroller(node){
        for (var p=node; p; p=p.parentElement){
          var cs=getComputedStyle(p);
          if (/(auto|scroll|overlay)/.test(cs.overflowY) && p.scrollHeight > p.clientHeight + 4) return p;
        }
        return null;
      }
      function reveal(){
        var r=st.ranges[st.idx]; if (!r) return;
        if (!ok()){ try { var s=getSelection(); s.removeAllRanges(); s.addRange(r); } catch(e){} }
        var rect=r.getBoundingClientRect();
        if (!rect.height && !rect.width) return;
        var sc=scroller(r.startContainer.parentElement);
        if (sc){
          var b=sc.getBoundingClientRect();
          sc.scrollTop += (rect.top - b.top) - (b.height/2 - rect.height/2);
        } else {
          scrollBy(0, rect.top - (innerHeight/2 - rect.height/2));
        }
      }
      return {
        run: function(q, scope, step){
          style();
          if (!q){ st={q:'', ranges:[], idx:0}; drop(); return {count:0, index:0}; }
          var ranges=build(q, scope), idx=0;
          if (ranges.length){
            idx = (q===st.q && st.ranges.length) ? Math.min(st.idx, ranges.length-1) : firstVisible(ranges);
            if (step) idx = (idx + step + ranges.length) % ranges.length;
          }
          st={q:q, ranges:ranges, idx:idx};
          if (!ranges.length){ drop(); return {count:0, index:0}; }
          paint(); reveal();
          return {count:ranges.length, index:idx+1};
        }
      };
    })(); }";

    /// <param name="scope">CSS selector limiting the search (empty = the whole page).</param>
    public FindBar(string scope, Func<WebView2?> target)
    {
        _scope = scope;
        _target = target;
        Dock = DockStyle.Top;
        AutoSize = true;                 // shows at its own height
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Visible = false;
        BackColor = SystemColors.Control;

        // Logical units are scaled to the control's DPI, so the field keeps its apparent width on
        // high-DPI screens.
        _field.Width = LogicalToDeviceUnits(260);
        _field.Margin = new Padding(2, 3, 6, 3);
        // Every edit reruns with step 0. For a new query the engine starts at the first match
        // below the top of the viewport, not at the top of the page.
        _field.TextChanged += (_, _) => Run(0);
        _field.KeyDown += FieldKeyDown;

        _count.AutoSize = true;
        _count.ForeColor = SystemColors.GrayText;
        _count.TextAlign = ContentAlignment.MiddleLeft;
        // A minimum width keeps the buttons from shifting as the text changes between "3 of 12"
        // and "No results".
        _count.MinimumSize = new Size(LogicalToDeviceUnits(90), 0);
        _count.Margin = new Padding(0, 6, 6, 0);

        // The engine wraps the step modulo the match count, so next from "12 of 12" goes to "1 of
        // 12" and previous from 1 goes to 12.
        _prev = MakeButton("‹", (_, _) => Run(-1), "Previous match (Ctrl+Shift+G)");
        _next = MakeButton("›", (_, _) => Run(1), "Next match (Ctrl+G)");
        // The label names the action: "Done" ends the find.
        var close = MakeButton("Done", (_, _) => Close(), "Close the find bar (Esc)", width: 60);
        close.Anchor = AnchorStyles.Right;

        // The fifth column takes all spare width, so the right-anchored Done button sits at the
        // far edge.
        ColumnCount = 5;
        RowCount = 1;
        Padding = new Padding(8, 3, 8, 3);
        RowStyles.Add(new RowStyle(SizeType.AutoSize));
        ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(_field, 0, 0);
        Controls.Add(_count, 1, 0);
        Controls.Add(_prev, 2, 0);
        Controls.Add(_next, 3, 0);
        Controls.Add(close, 4, 0);
    }

    Button MakeButton(string text, EventHandler onClick, string tip, int width = 30)
    {
        var b = new Button
        {
            Text = text,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            // MinimumSize, not fixed Size: tomorrow's 150% monitor must not clip the glyph.
            MinimumSize = new Size(LogicalToDeviceUnits(width), LogicalToDeviceUnits(24)),
            Margin = new Padding(1, 2, 1, 2),
            TabStop = false,
        };
        b.UseMnemonic = false;           // "&&" must print as two characters, not turn into an underlined &
        b.Click += onClick;
        _tips.SetToolTip(b, tip);
        return b;
    }

    // ---- lifecycle -----------------------------------------------------------

    public void Open()
    {
        IsOpen = true;
        Visible = true;
        // Focus plus SelectAll means typing replaces the previous query.
        _field.Focus();
        _field.SelectAll();
        ControlServer.LogLine("[find] open, scope " + (_scope == "" ? "(whole page)" : _scope));
        // Reopening with earlier text searches again. With the same query the engine keeps the
        // previous position, capped to the new count.
        if (_field.TextLength > 0) Run(0); else _count.Text = "";
    }

    public void Close()
    {
        // Makes Close idempotent, so OnClosed fires only once per open.
        if (!IsOpen) return;
        IsOpen = false;
        Visible = false;
        _count.Text = "";
        // An empty query makes the engine reset its state and delete both highlights. It is not
        // awaited, because the bar is already hidden.
        _ = EvaluateAsync(Script("", 0));       // drop highlights + selection on the page
        OnClosed?.Invoke();
    }

    public void Toggle() { if (IsOpen) Close(); else Open(); }

    /// <summary>Driven by the page-side key hook (Ctrl+G without taking WebView2 focus).</summary>
    public void FindNext() { if (IsOpen) Run(+1); else Open(); }

    public void FindPrevious() { if (IsOpen) Run(-1); else Open(); }

    /// <summary>Re-runs the search, so the counts and matches describe the page as it is now.
    /// Only when the field holds a query and the bar is open, so an idle find stays idle.</summary>
    public void RerunSearch()
    {
        // Step 0 keeps the current match where it still exists.
        if (IsOpen && _field.TextLength > 0) Run(0);
    }

    /// <summary>
    /// A key the page forwarded (Ctrl+F / Ctrl+G while that view had keyboard focus). Returns
    /// true when the message was the find hook's.
    /// </summary>
    public bool HandleKeyMessage(string json)
    {
        var d = Json.ParseObject(json);
        // Other messages return false, so the host can route them elsewhere.
        if (Json.Str(d, "bratania") != "find") return false;
        // The hook only sends "f" or "g", so anything other than "f" is treated as Ctrl+G. Ctrl+F
        // on an open bar just refocuses and selects the field.
        if (Json.Str(d, "key") == "f") Open();
        else if (Json.Bool(d, "shift", false)) FindPrevious();
        else FindNext();
        return true;
    }

    void FieldKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            // Shift+Enter steps backward, matching Ctrl+Shift+G.
            case Keys.Enter: Run(e.Shift ? -1 : +1); break;
            case Keys.Escape: Close(); break;
            default: return;
        }
        // Only Enter and Escape get here. Suppressing the key press keeps the single-line TextBox
        // from beeping on them.
        e.Handled = true;
        e.SuppressKeyPress = true;
    }

    // ---- search --------------------------------------------------------------

    void Run(int step)
    {
        // Fire and forget: EvaluateAsync logs its own failures and returns an empty result instead
        // of throwing.
        _ = RunAsync(step);
    }

    async Task RunAsync(int step)
    {
        // The text is read before the await, so the query sent to the page is the one that
        // triggered this run.
        var q = _field.Text;
        if (string.IsNullOrEmpty(q))
        {
            _count.Text = "";
            // An empty field still calls the page, so stale highlights and the selection are
            // cleared there too.
            _prev.Enabled = _next.Enabled = false;
            await EvaluateAsync(Script("", 0));
            return;
        }
        var d = await EvaluateAsync(Script(q, step));
        // Missing keys default to 0, so a failed or empty evaluation reads as no results rather
        // than throwing. The engine's index is already 1-based (idx+1), e.g. the third of twelve
        // shows "3 of 12".
        var count = Json.Int(d, "count", 0);
        var index = Json.Int(d, "index", 0);
        _count.Text = count == 0 ? "No results" : $"{index} of {count}";
        _count.ForeColor = count == 0 ? Color.Firebrick : SystemColors.GrayText;
        // Both step buttons are enabled only while there is at least one match.
        _prev.Enabled = _next.Enabled = count > 0;
    }

    // ---- transport -----------------------------------------------------------

    async Task<Dictionary<string, object?>> EvaluateAsync(string js)
    {
        var empty = new Dictionary<string, object?>();
        var w = _target();
        // With no view, or a view whose CoreWebView2 is not created yet, the result is empty and
        // the bar shows "No results".
        if (w?.CoreWebView2 == null) return empty;
        try
        {
            // One string back ({count, index}), never a serialised hay.
            var raw = await w.CoreWebView2.ExecuteScriptAsync(js);
            // A script whose result is undefined comes back as "null", which is treated like no
            // answer.
            if (string.IsNullOrEmpty(raw) || raw == "null") return empty;
            // The page returns JSON.stringify(...), and ExecuteScriptAsync JSON-encodes that
            // result again, so raw is a JSON string holding JSON. It is decoded twice; any other
            // kind of value gives the empty result.
            using var doc = JsonDocument.Parse(raw);
            return doc.RootElement.ValueKind == JsonValueKind.String
                ? Json.ParseObject(doc.RootElement.GetString())
                : empty;
        }
        catch (Exception ex)
        {
            // Reported, not fatal.
            ControlServer.LogLine("[find] " + ex.Message);
            return empty;
        }
    }

    /// <summary>
    /// Engine is embedded in every call, but the page installs it only when window.__brataniaFind
    /// is missing, so a freshly navigated page gets it on first use. Query and scope reach the page
    /// as JSON string literals, so quotes, backslashes and newlines in the field cannot end the
    /// string. Step goes as JSON too, so its minus sign is JS whatever the culture.
    /// </summary>
    string Script(string query, int step)
    {
        // JsonSerializer for every string that reaches the page - never string concatenation.
        return "(function(){"
            + Engine + @"
return JSON.stringify(window.__brataniaFind.run(" + JsonSerializer.Serialize(query)
            + ", " + JsonSerializer.Serialize(_scope) + ", " + JsonSerializer.Serialize(step) + "));})()";
    }
}
