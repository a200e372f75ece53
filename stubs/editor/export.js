// Stand-in for the product's web editor bundle (see index.html): the document's text as Markdown
// blocks, and those blocks as HTML (page, export, rich and WeChat copies) and as a .docx file.
'use strict';
(() => {
  const utf8 = new TextEncoder();

  /** Base64 of a string's UTF-8 bytes, and back. */
  const b64 = {
    encode: (s) => bytesToBase64(utf8.encode(s)),
    decode: (b) => new TextDecoder().decode(Uint8Array.from(atob(b), (c) => c.charCodeAt(0))),
  };
  function bytesToBase64(bytes) {
    let s = '';
    for (let i = 0; i < bytes.length; i += 0x8000) s += String.fromCharCode.apply(null, bytes.subarray(i, i + 0x8000));
    return btoa(s);
  }

  /** The text as blocks: headings, paragraphs, quotes, code, and bulleted, numbered and to-do lists. */
  function blocks(text) {
    const out = [];
    const lines = text.replace(/\r\n?/g, '\n').split('\n');
    let last = null;
    // A line joins the block before it when that block ended on the line just above.
    const add = (type, item, i) => {
      if (last && last.type === type && last.end === i - 1 && type !== 'h1' && type !== 'h2' && type !== 'h3') last.items.push(item);
      else out.push(last = { type, items: [item] });
      last.end = i;
    };
    for (let i = 0; i < lines.length; i++) {
      const l = lines[i];
      let m;
      if (/^```/.test(l)) {
        const code = [];
        for (i++; i < lines.length && !/^```/.test(lines[i]); i++) code.push(lines[i]);
        out.push(last = { type: 'code', items: code, end: i });
      } else if (!l.trim()) continue;
      else if ((m = /^(#{1,3}) +(.*)$/.exec(l))) add('h' + m[1].length, m[2], i);
      else if ((m = /^> ?(.*)$/.exec(l))) add('quote', m[1], i);
      else if ((m = /^[-*] \[( |x|X)\] (.*)$/.exec(l))) add('todo', { text: m[2], done: m[1] !== ' ' }, i);
      else if ((m = /^[-*] (.*)$/.exec(l))) add('ul', m[1], i);
      else if ((m = /^\d+[.)] (.*)$/.exec(l))) add('ol', m[1], i);
      else add('p', l, i);
    }
    return out;
  }

  const esc = (s) => s.replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/"/g, '&quot;');

  /** Inline Markdown: `code`, **bold**, *italic* and [links](https://…). */
  function inline(s, style) {
    const st = (tag) => (style && style[tag] ? ` style="${style[tag]}"` : '');
    return esc(s)
      .replace(/`([^`]+)`/g, (_, c) => `<code${st('code')}>${c}</code>`)
      .replace(/\*\*([^*]+)\*\*/g, (_, c) => `<strong${st('strong')}>${c}</strong>`)
      .replace(/\*([^*]+)\*/g, (_, c) => `<em>${c}</em>`)
      .replace(/\[([^\]]+)\]\(((?:https?:|mailto:)[^)\s]+)\)/g, (_, t, u) => `<a href="${u}"${st('a')}>${t}</a>`);
  }

  /** The blocks as HTML; style, when given, puts inline styles on each tag (for WeChat). */
  function html(text, style) {
    const st = (tag) => (style && style[tag] ? ` style="${style[tag]}"` : '');
    const li = (items, f) => items.map((x) => `<li${st('li')}>${f(x)}</li>`).join('');
    return blocks(text).map((b) => {
      switch (b.type) {
        case 'h1': case 'h2': case 'h3': return `<${b.type}${st(b.type)}>${inline(b.items[0], style)}</${b.type}>`;
        case 'quote': return `<blockquote${st('blockquote')}><p${st('p')}>${b.items.map((x) => inline(x, style)).join('<br>')}</p></blockquote>`;
        case 'code': return `<pre${st('pre')}><code>${esc(b.items.join('\n'))}</code></pre>`;
        case 'ul': return `<ul${st('ul')}>${li(b.items, (x) => inline(x, style))}</ul>`;
        case 'ol': return `<ol${st('ol')}>${li(b.items, (x) => inline(x, style))}</ol>`;
        case 'todo': return `<ul class="todo"${st('ul')}>${li(b.items, (x) => (x.done ? '☑ ' : '☐ ') + inline(x.text, style))}</ul>`;
        default: return `<p${st('p')}>${b.items.map((x) => inline(x, style)).join('<br>')}</p>`;
      }
    }).join('\n');
  }

  const WECHAT = {
    h1: 'font-size:22px;font-weight:bold;margin:1.2em 0 .6em', h2: 'font-size:19px;font-weight:bold;margin:1.2em 0 .6em',
    h3: 'font-size:17px;font-weight:bold;margin:1em 0 .5em', p: 'font-size:16px;line-height:1.75;margin:0 0 1em',
    blockquote: 'margin:0 0 1em;padding:.2em 1em;border-left:3px solid #ccc;color:#666',
    pre: 'background:#f6f6f6;padding:.8em;border-radius:4px;font-size:14px;overflow:auto',
    code: 'font-family:Menlo,Consolas,monospace;background:#f6f6f6;padding:0 .2em',
    ul: 'margin:0 0 1em;padding-left:1.4em', ol: 'margin:0 0 1em;padding-left:1.4em', li: 'font-size:16px;line-height:1.75',
    strong: 'font-weight:bold', a: 'color:#576b95',
  };

  /** A whole HTML document of the text. */
  function htmlDocument(text, title, lang, para) {
    const indent = para === 'indent' ? 'p{text-indent:2em;margin:0}' : 'p{margin:0 0 1em}';
    return `<!doctype html>\n<html lang="${esc(lang || 'en')}"><head><meta charset="utf-8"><title>${esc(title)}</title>\n`
      + `<style>body{font:17px/1.7 Georgia,serif;max-width:680px;margin:48px auto;padding:0 20px;color:#1b1b1b}${indent}`
      + 'blockquote{margin:0 0 1em;padding-left:1em;border-left:3px solid #ccc;color:#555}pre{background:#f6f6f6;padding:12px;overflow:auto}'
      + 'ul.todo{list-style:none;padding-left:0}</style></head>\n<body><article>\n' + html(text) + '\n</article></body></html>\n';
  }

  // ---- .docx: WordprocessingML in a stored (uncompressed) zip ----

  const CRC = Array.from({ length: 256 }, (_, n) => {
    let c = n;
    for (let k = 0; k < 8; k++) c = c & 1 ? 0xEDB88320 ^ (c >>> 1) : c >>> 1;
    return c >>> 0;
  });
  const crc32 = (bytes) => {
    let c = 0xFFFFFFFF;
    for (const b of bytes) c = CRC[(c ^ b) & 0xFF] ^ (c >>> 8);
    return (c ^ 0xFFFFFFFF) >>> 0;
  };

  function zip(files) {
    const parts = [], central = [];
    let offset = 0;
    const u16 = (v) => [v & 0xFF, (v >>> 8) & 0xFF];
    const u32 = (v) => [v & 0xFF, (v >>> 8) & 0xFF, (v >>> 16) & 0xFF, (v >>> 24) & 0xFF];
    for (const f of files) {
      const name = utf8.encode(f.name), data = utf8.encode(f.text), crc = crc32(data);
      const common = [...u16(20), ...u16(0x0800), ...u16(0), ...u16(0), ...u16(0x21), ...u32(crc), ...u32(data.length), ...u32(data.length), ...u16(name.length), ...u16(0)];
      const local = Uint8Array.from([...u32(0x04034b50), ...common, ...name]);
      central.push(Uint8Array.from([...u32(0x02014b50), ...u16(20), ...common, ...u16(0), ...u16(0), ...u16(0), ...u32(0), ...u32(offset), ...name]));
      parts.push(local, data);
      offset += local.length + data.length;
    }
    const size = central.reduce((n, c) => n + c.length, 0);
    const end = Uint8Array.from([...u32(0x06054b50), ...u16(0), ...u16(0), ...u16(files.length), ...u16(files.length), ...u32(size), ...u32(offset), ...u16(0)]);
    const all = [...parts, ...central, end];
    const out = new Uint8Array(all.reduce((n, p) => n + p.length, 0));
    let at = 0;
    for (const p of all) { out.set(p, at); at += p.length; }
    return out;
  }

  const xesc = (s) => esc(s).replace(/[\u0000-\u0008\u000B\u000C\u000E-\u001F]/g, '');

  /** Runs of a line: **bold** and *italic* become run properties. */
  function runs(s, extra) {
    return s.split(/(\*\*[^*]+\*\*|\*[^*]+\*)/).filter((x) => x).map((x) => {
      const bold = /^\*\*.*\*\*$/.test(x), italic = !bold && /^\*.*\*$/.test(x);
      const t = bold ? x.slice(2, -2) : italic ? x.slice(1, -1) : x;
      const pr = (bold ? '<w:b/>' : '') + (italic ? '<w:i/>' : '') + (extra || '');
      return `<w:r>${pr ? '<w:rPr>' + pr + '</w:rPr>' : ''}<w:t xml:space="preserve">${xesc(t)}</w:t></w:r>`;
    }).join('');
  }
  const para = (style, body) => `<w:p>${style ? `<w:pPr><w:pStyle w:val="${style}"/></w:pPr>` : ''}${body}</w:p>`;

  function docx(text) {
    const body = blocks(text).flatMap((b) => {
      switch (b.type) {
        case 'h1': case 'h2': case 'h3': return [para('Heading' + b.type[1], runs(b.items[0]))];
        case 'quote': return b.items.map((x) => para('Quote', runs(x)));
        case 'code': return b.items.map((x) => para('Code', runs(x, '<w:rFonts w:ascii="Consolas" w:hAnsi="Consolas"/>')));
        case 'ul': return b.items.map((x) => para('ListParagraph', runs('• ' + x)));
        case 'ol': return b.items.map((x, i) => para('ListParagraph', runs(`${i + 1}. ` + x)));
        case 'todo': return b.items.map((x) => para('ListParagraph', runs((x.done ? '☑ ' : '☐ ') + x.text)));
        default: return b.items.map((x) => para(null, runs(x)));
      }
    }).join('');
    const W = 'xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"';
    const style = (id, name, rpr, ppr) => `<w:style w:type="paragraph" w:styleId="${id}"><w:name w:val="${name}"/><w:basedOn w:val="Normal"/>`
      + `${ppr ? '<w:pPr>' + ppr + '</w:pPr>' : ''}<w:rPr>${rpr}</w:rPr></w:style>`;
    const files = [
      { name: '[Content_Types].xml', text: '<?xml version="1.0" encoding="UTF-8" standalone="yes"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">'
        + '<Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/>'
        + '<Override PartName="/word/document.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"/>'
        + '<Override PartName="/word/styles.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml"/></Types>' },
      { name: '_rels/.rels', text: '<?xml version="1.0" encoding="UTF-8" standalone="yes"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">'
        + '<Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="word/document.xml"/></Relationships>' },
      { name: 'word/_rels/document.xml.rels', text: '<?xml version="1.0" encoding="UTF-8" standalone="yes"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">'
        + '<Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles" Target="styles.xml"/></Relationships>' },
      { name: 'word/styles.xml', text: `<?xml version="1.0" encoding="UTF-8" standalone="yes"?><w:styles ${W}>`
        + '<w:style w:type="paragraph" w:default="1" w:styleId="Normal"><w:name w:val="Normal"/><w:pPr><w:spacing w:after="160" w:line="300" w:lineRule="auto"/></w:pPr><w:rPr><w:sz w:val="24"/></w:rPr></w:style>'
        + style('Heading1', 'heading 1', '<w:b/><w:sz w:val="36"/>', '<w:spacing w:before="240"/>') + style('Heading2', 'heading 2', '<w:b/><w:sz w:val="30"/>', '<w:spacing w:before="200"/>')
        + style('Heading3', 'heading 3', '<w:b/><w:sz w:val="26"/>', '<w:spacing w:before="160"/>') + style('Quote', 'Quote', '<w:i/><w:color w:val="555555"/>', '<w:ind w:left="720"/>')
        + style('Code', 'Code', '<w:sz w:val="20"/>', '<w:spacing w:after="0"/>') + style('ListParagraph', 'List Paragraph', '', '<w:ind w:left="360"/><w:spacing w:after="60"/>')
        + '</w:styles>' },
      { name: 'word/document.xml', text: `<?xml version="1.0" encoding="UTF-8" standalone="yes"?><w:document ${W}><w:body>${body || '<w:p/>'}</w:body></w:document>` },
    ];
    return bytesToBase64(zip(files));
  }

  window.AWPExport = { b64, blocks, html, htmlDocument, docx, esc, WECHAT };
})();
