namespace EvviRio;

/// <summary>
/// Page-side half of the `get-html` tool.
///
/// <para>It reads the rendered document - what is actually on screen - not the page's source.
/// The document is imported into an inert, script-less document and returned in chunks of
/// <c>maxChars</c>, continued with the returned <c>snapshotId</c> and <c>nextOffset</c>.</para>
/// <list type="bullet">
/// <item>A new capture replaces the previous one; a snapshot expires after five minutes or when
/// the page's URL changes.</item>
/// <item>Values of password, hidden and file inputs are cleared in the copy, and
/// <c>iframe srcdoc</c> documents are dropped.</item>
/// <item>A chunk never splits a UTF-16 surrogate pair.</item>
/// </list>
/// </summary>
public static class HTMLSnapshot
{
    /// <summary>The snapshot reader, called with one argument object.</summary>
    public const string Reader = @"function(args = {}) {
  try {
    const maxChars = args.maxChars ?? 16000, offset = args.offset ?? 0;
    if (!Number.isInteger(maxChars) || maxChars < 100 || maxChars > 40000) throw new Error('maxChars must be an integer from 100 to 40000.');
    if (!Number.isInteger(offset) || offset < 0 || offset > 4000000) throw new Error('offset must be an integer from 0 to 4000000.');
    if (args.selector !== undefined && (typeof args.selector !== 'string' || !args.selector.trim() || args.selector.length > 2000)) throw new Error('selector must be a nonempty CSS selector of at most 2000 characters.');
    if (args.snapshotId !== undefined && (typeof args.snapshotId !== 'string' || !args.snapshotId || args.snapshotId.length > 100)) throw new Error('Invalid snapshotId.');
    if (offset > 0 && !args.snapshotId) throw new Error('Continue with the snapshotId and nextOffset returned by the first HTML read.');
    let snapshot = globalThis.__brataniaHTMLSnapshot;
    if (args.snapshotId) {
      if (!snapshot || snapshot.snapshotId !== args.snapshotId || snapshot.url !== location.href || Date.now() - snapshot.created > 300000) {
        throw new Error('HTML snapshot expired or the page changed. Start again without snapshotId and with offset 0.');
      }
      if (args.selector !== undefined && args.selector !== snapshot.selector) throw new Error('selector does not match this HTML snapshot.');
    } else {
      // A new capture replaces the previous one. Never stitch together live DOM slices.
      globalThis.__brataniaHTMLSnapshot = undefined;
      const selector = args.selector ?? null;
      let root = document.documentElement;
      if (selector) {
        const matches = document.querySelectorAll(selector);
        if (matches.length !== 1) throw new Error(`Selector matched ${matches.length} elements; use a unique selector.`);
        root = matches[0];
      }
      if (!root) throw new Error('The document has no HTML root.');
      // Import into an inert document: no script execution or custom-element upgrades,
      // and no edits, events, focus changes or scrolling in the user's live page.
      const inert = document.implementation.createHTMLDocument('');
      const copy = inert.importNode(root, true);
      globalThis.__brataniaAgentCursor?.omitFromSnapshot(root, copy);
      let redactedFields = 0, omittedFrameDocuments = 0;
      const clean = node => {
        for (const el of [node, ...node.querySelectorAll('*')]) {
          if (el.localName === 'input' && ['password', 'hidden', 'file'].includes(el.type)) {
            if (el.hasAttribute('value')) { el.removeAttribute('value'); redactedFields++; }
          }
          if (el.localName === 'iframe' && el.hasAttribute('srcdoc')) {
            el.removeAttribute('srcdoc'); omittedFrameDocuments++;
          }
          if (el.localName === 'template') clean(el.content);
        }
      };
      clean(copy);
      const html = copy.outerHTML;
      if (html.length > 4000000) throw new Error('HTML exceeds 4000000 characters. Read a smaller region using selector.');
      snapshot = {
        html, selector, url: location.href, title: document.title, created: Date.now(),
        snapshotId: Array.from(crypto.getRandomValues(new Uint8Array(16)), n => n.toString(16).padStart(2, '0')).join(''),
        redactedFields, omittedFrameDocuments,
      };
      globalThis.__brataniaHTMLSnapshot = snapshot;
    }
    if (offset > snapshot.html.length) throw new Error('offset is beyond this HTML snapshot.');
    const splitsPair = index => index > 0 && /[\uD800-\uDBFF]/.test(snapshot.html[index - 1]) && /[\uDC00-\uDFFF]/.test(snapshot.html[index] || '');
    if (splitsPair(offset)) throw new Error('offset splits a Unicode character; use the returned nextOffset.');
    let end = Math.min(offset + maxChars, snapshot.html.length);
    if (splitsPair(end)) end--;
    return {
      ok: true, url: snapshot.url, title: snapshot.title, selector: snapshot.selector,
      snapshotId: snapshot.snapshotId, capturedAt: new Date(snapshot.created).toISOString(),
      html: snapshot.html.slice(offset, end), offset, totalChars: snapshot.html.length,
      hasMore: end < snapshot.html.length, nextOffset: end < snapshot.html.length ? end : null,
      redactedFields: snapshot.redactedFields, omittedFrameDocuments: snapshot.omittedFrameDocuments,
    };
  } catch (error) { return { ok: false, error: error.message }; }
}";

    /// <summary>Calls the reader with the tool's arguments and returns its result as a JSON string.</summary>
    public static string Script(IDictionary<string, object?> args) =>
        "JSON.stringify((" + Reader + ")(" + PageScripts.Json(args) + "))";
}
