namespace EvviRio;

using System.Collections.Generic;
using System.Text.Json;

/// <summary>The JavaScript the agent drives the real DOM with. Each snippet is one expression that evaluates to a JSON string, so the bridge can run it in any page and hand back structured data.</summary>
public static class PageScripts
{
    /// <summary>Inventories what is on screen as numbered elements, each tagged with a ref the later actions look the element up by.</summary>
    public const string Read = @"(function(){
  const sel='a[href],button,input,select,textarea,[role=button],[role=link],[role=tab],[role=menuitem],[role=checkbox],[onclick],[contenteditable=true],summary';
  document.querySelectorAll('[data-vx-ref]').forEach(e=>e.removeAttribute('data-vx-ref'));
  const out=[]; let i=0;
  for (const el of document.querySelectorAll(sel)) {
    const r=el.getBoundingClientRect(); if (!r.width||!r.height) continue;
    const cs=getComputedStyle(el); if (cs.visibility==='hidden'||cs.display==='none') continue;
    if (r.bottom<0||r.top>innerHeight*3) continue;
    i++; const ref='ref_'+i; el.setAttribute('data-vx-ref',ref);
    const name=(el.getAttribute('aria-label')||el.getAttribute('placeholder')||el.getAttribute('title')||(el.tagName==='INPUT'?el.value:'')||el.innerText||el.textContent||'').trim().replace(/\s+/g,' ').slice(0,90);
    out.push({ref, tag:el.tagName.toLowerCase(), type:el.getAttribute('type')||'', role:el.getAttribute('role')||'', name, href:el.href||'', x:Math.round(r.left+r.width/2), y:Math.round(r.top+r.height/2)});
    if (out.length>=400) break;
  }
  return JSON.stringify({url:location.href,title:document.title,scrollY:Math.round(scrollY),height:Math.round(document.documentElement.scrollHeight),elements:out});
})()";

    /// <summary>
    /// Only the first max characters of the body text are returned, but length reports the full
    /// count, so the agent can tell when the text was cut short.
    /// </summary>
    public static string Text(int max) => $"(function(){{ const t=(document.body?document.body.innerText:'')||''; return JSON.stringify({{url:location.href,title:document.title,length:t.length,text:t.slice(0,{max})}}); }})()";

    /// <summary>
    /// Targets are tried in a fixed order: ref, then CSS selector, then viewport point. A target
    /// carrying several keys uses only the first one present.
    /// </summary>
    public static string Click(IDictionary<string, object?> target) => @"(function(){
  const t=" + Json(target) + @"; let el=null;
  if (t.ref) el=document.querySelector('[data-vx-ref=""'+t.ref+'""]');
  else if (t.selector) el=document.querySelector(t.selector);
  else if (t.x!=null&&t.y!=null) el=document.elementFromPoint(t.x,t.y);
  if (!el) return JSON.stringify({ok:false,error:'element not found'});
  // A point target is already on screen (elementFromPoint sees only what is visible): no
  // scroll, so the page stays as the agent saw it and locate() found the same element.
  if (t.ref||t.selector) el.scrollIntoView({block:'center',inline:'center'});
  const r=el.getBoundingClientRect(); const x=r.left+r.width/2, y=r.top+r.height/2;
  const opts={bubbles:true,cancelable:true,clientX:x,clientY:y,view:window};
  el.dispatchEvent(new MouseEvent('mousedown',opts)); el.dispatchEvent(new MouseEvent('mouseup',opts)); el.click();
  return JSON.stringify({ok:true,tag:el.tagName.toLowerCase(),text:(el.innerText||el.value||'').trim().slice(0,80)});
})()";

    /// <summary>Finds the element an action will target and returns its centre, without acting on it. Writes no marker into the page, so the element found is the one the eventual click finds.</summary>
    public static string Locate(IDictionary<string, object?> target, bool typing) => @"(function(){
  const t=" + Json(target) + @"; let el=null;
  if (t.ref) el=document.querySelector('[data-vx-ref=""'+t.ref+'""]');
  else if (t.selector) el=document.querySelector(t.selector);
  else if (" + Bool(typing) + @") { el=document.activeElement; if (!el||el===document.body) el=document.querySelector('input:not([type=hidden]),textarea,[contenteditable=true]'); }
  else if (t.x!=null&&t.y!=null) el=document.elementFromPoint(t.x,t.y);
  if (!el) return JSON.stringify({ok:false});
  if (!(t.x!=null&&t.y!=null&&!t.ref&&!t.selector)) el.scrollIntoView({block:'center',inline:'center'});
  const r=el.getBoundingClientRect();
  return JSON.stringify({ok:true,x:r.left+r.width/2,y:r.top+r.height/2});
})()";

    /// <summary>
    /// With no ref or selector this types into the focused element, falling back to the first
    /// visible input, textarea or contenteditable when nothing but the body has focus.
    /// </summary>
    public static string Type(IDictionary<string, object?> target, string text, bool submit, bool clear) => @"(function(){
  const t=" + Json(target) + "; const text=" + Json(text) + @"; let el=null;
  if (t.ref) el=document.querySelector('[data-vx-ref=""'+t.ref+'""]');
  else if (t.selector) el=document.querySelector(t.selector);
  else el=document.activeElement;
  if (!el||el===document.body) el=document.querySelector('input:not([type=hidden]),textarea,[contenteditable=true]');
  if (!el) return JSON.stringify({ok:false,error:'no input element'});
  el.focus();
  if (el.isContentEditable) { if (" + Bool(clear) + @") { el.textContent=''; } document.execCommand('insertText',false,text); }
  else {
    const proto=el.tagName==='TEXTAREA'?HTMLTextAreaElement.prototype:HTMLInputElement.prototype;
    const setter=Object.getOwnPropertyDescriptor(proto,'value')?.set; const v=(" + Bool(clear) + @"?'':el.value)+text;
    if (setter) setter.call(el,v); else el.value=v;
    el.dispatchEvent(new Event('input',{bubbles:true})); el.dispatchEvent(new Event('change',{bubbles:true}));
  }
  if (" + Bool(submit) + @") {
    const kd=new KeyboardEvent('keydown',{key:'Enter',code:'Enter',keyCode:13,bubbles:true,cancelable:true});
    const prevented=!el.dispatchEvent(kd);
    el.dispatchEvent(new KeyboardEvent('keyup',{key:'Enter',code:'Enter',keyCode:13,bubbles:true}));
    if (!prevented && el.form) { if (el.form.requestSubmit) el.form.requestSubmit(); else el.form.submit(); }
  }
  return JSON.stringify({ok:true,tag:el.tagName.toLowerCase(),value:(el.value||el.textContent||'').slice(0,80)});
})()";

    /// <summary>
    /// Keys missing from the codes table still fire with keyCode 0, so pages that only read the
    /// legacy keyCode will not react to them. Enter submits the focused element's form unless a
    /// keydown handler cancelled it or the element is a text area, where Enter is a line break.
    /// </summary>
    public static string Key(string key) => @"(function(){ const el=document.activeElement||document.body; const k=" + Json(key) + @"; const codes={Enter:13,Escape:27,Tab:9,Backspace:8,ArrowDown:40,ArrowUp:38,ArrowLeft:37,ArrowRight:39,' ':32};
  const opts={key:k,code:k,keyCode:codes[k]||0,bubbles:true,cancelable:true};
  const prevented=!el.dispatchEvent(new KeyboardEvent('keydown',opts)); el.dispatchEvent(new KeyboardEvent('keyup',opts));
  if (k==='Enter'&&!prevented&&el.form&&el.tagName!=='TEXTAREA') { if (el.form.requestSubmit) el.form.requestSubmit(); else el.form.submit(); }
  return JSON.stringify({ok:true}); })()";

    /// <summary>
    /// Returns the new scrollY with the page height and viewport height, so the caller can tell
    /// when further scrolling will not move the page. The offsets are formatted with the
    /// invariant culture, so a negative one keeps a minus sign JS reads.
    /// </summary>
    public static string Scroll(int dx, int dy) => FormattableString.Invariant($"(function(){{ window.scrollBy({dx},{dy}); return JSON.stringify({{ok:true,scrollY:Math.round(scrollY),height:Math.round(document.documentElement.scrollHeight),viewport:innerHeight}}); }})()");

    /// <summary>JSON-encodes a value (to splice it into the JS template above).</summary>
    public static string Json(object? v)
    {
        // A value the serializer cannot handle becomes the JS literal null rather than an
        // exception, so a script still builds and then reports "not found" or similar at run time.
        try { return JsonSerializer.Serialize(v); } catch { return "null"; }
    }

    /// <summary>
    /// Writes JS boolean literals for splicing into the templates. bool.ToString() would give
    /// "True" and "False", which are not valid JavaScript.
    /// </summary>
    private static string Bool(bool b) => b ? "true" : "false";
}
