// Stand-in for the product's web editor bundle (see index.html): the editor, its bridge to the
// app, and the window.awpMac methods the app calls.
'use strict';
(() => {
  const X = window.AWPExport;
  const inl = window.__awpInline || {};
  const boot = inl['awp-boot'] || {};
  const dict = inl['awp-i18n'] || {};
  const api = boot.api || '/api/v1';
  const $ = (id) => document.getElementById(id);
  const ta = $('doc'), marks = $('marks'), scroller = $('scroller');

  // ---- the bridge ----

  const awp = (m) => { try { window.webkit.messageHandlers.awp.postMessage(m); } catch (e) { /* no host */ } };
  const store = (op, args) => window.webkit.messageHandlers.store.postMessage(Object.assign({ op }, args));

  /** The app's strings: .one/.other by count (always .other in Chinese and Japanese), then {placeholders}. */
  function t(key, vars, count) {
    let s;
    if (count !== undefined) {
      const form = boot.locale === 'zh' || boot.locale === 'ja' || count !== 1 ? 'other' : 'one';
      s = dict[key + '.' + form] ?? dict[key + '.other'];
      vars = Object.assign({ count: count.toLocaleString(boot.lang) }, vars);
    }
    s = s ?? dict[key] ?? key;
    for (const [k, v] of Object.entries(vars || {})) s = s.split('{' + k + '}').join(String(v));
    return s;
  }

  /** One call to the account server through the app's own /api route. */
  async function call(method, path, body) {
    const r = await fetch(api + path, {
      method, headers: body ? { 'Content-Type': 'application/json' } : {}, body: body ? JSON.stringify(body) : undefined,
    });
    let j = null;
    try { j = await r.json(); } catch (e) { /* not JSON */ }
    if (!r.ok) {
      const err = new Error((j && j.error && j.error.code) || 'http_' + r.status);
      err.status = r.status;
      throw err;
    }
    return j;
  }

  // ---- the text ----

  const CJK = /[\u3040-\u30ff\u3400-\u9fff\uf900-\ufaff]/g;
  /** Words: runs of letters and digits, and each CJK character on its own. */
  const countWords = (s) => (s.match(CJK) || []).length + (s.replace(CJK, ' ').match(/[\p{L}\p{N}][\p{L}\p{N}'’-]*/gu) || []).length;
  const titleOf = (text) => { const m = /^# +(.*)/.exec(text.replace(/^\s+/, '')); return m ? m[1].trim() : ''; };
  /** The text without its Markdown marks. */
  const plainOf = (text) => text.split('\n').map((l) => l.replace(/^(#{1,6} +|> ?|[-*] \[[ xX]\] |[-*] |\d+[.)] )/, '')
    .replace(/\*\*([^*]+)\*\*|\*([^*]+)\*|`([^`]+)`/g, (_, a, b, c) => a || b || c)).filter((l) => !/^```/.test(l)).join('\n');
  /** The first sentence of what follows the title, for an untitled draft's name. */
  function hintOf(text) {
    const body = plainOf(text).replace(/\s+/g, ' ').trim();
    const m = /^.*?(?:[。！？!?]|\.(?=\s|$))/.exec(body);
    const s = m ? m[0] : body;
    return s.length > 60 ? s.slice(0, 60).trim() + '…' : s;
  }
  function langOf(text) {
    if (/[\u3040-\u30ff]/.test(text)) return 'ja';
    const cjk = (text.match(CJK) || []).length;
    if (cjk > 0 && cjk * 2 >= countWords(text)) return 'zh';
    return boot.locale === 'es' || /[ñ¿¡]/.test(text) ? 'es' : 'en';
  }
  function describe(text) {
    const plain = plainOf(text);
    return { title: titleOf(text), plain, words: countWords(plain), lang: langOf(text) };
  }
  /** A record's text: its state, else its json, else nothing. */
  function textOf(d) {
    if (d && d.y_state) return X.b64.decode(d.y_state);
    if (d && d.json) { try { return JSON.parse(d.json).text || ''; } catch (e) { return ''; } }
    return '';
  }

  // ---- the open draft ----

  const client = Math.random().toString(36).slice(2, 12);
  let cs = 0;
  let cur = { uid: boot.mac_doc ? boot.mac_doc.uid : '', ySeq: 0, snapSeq: 0 };
  let saved = '';            // the text as last saved
  let signedIn = !!boot.mac_signed_in;
  let inFocus = false, prefs = boot.prefs || {}, proofOn = false, loadedOnce = false;
  const pencilText = new Set();   // what the pencil wrote in, for show_authorship
  let saving = Promise.resolve();
  let saveTimer = 0, pushTimer = 0, lastTyping = 0;

  function setText(text) {
    ta.value = text;
    fit();
    render();
  }
  const fit = () => { ta.style.height = 'auto'; ta.style.height = ta.scrollHeight + 'px'; };

  function stats() {
    const text = ta.value, d = describe(text);
    const sel = ta.value.slice(ta.selectionStart, ta.selectionEnd);
    awp({ type: 'stats', title: d.title, hint: d.title ? '' : hintOf(text), words: d.words, sel: sel ? countWords(sel) : 0,
      chars: text.length, minutes: d.words ? Math.max(1, Math.round(d.words / 250)) : 0 });
  }

  /** Saves the open draft when its text changed; signed in, the change also goes to pending. */
  function saveNow() {
    clearTimeout(saveTimer);
    saving = saving.then(async () => {
      const text = ta.value;
      if (text === saved || !cur.uid) return;
      const state = X.b64.encode(text), d = describe(text);
      const ok = await store('save', { uid: cur.uid, state, y_seq: cur.ySeq, snap_seq: cur.snapSeq, title: d.title, plain: d.plain, words: d.words, lang: d.lang });
      if (ok !== true) return;
      saved = text;
      if (signedIn) {
        await store('pending.add', { uid: cur.uid, client, cs: ++cs, data: state });
        awp({ type: 'sync', uid: cur.uid, state: 'pending', here: [] });
        clearTimeout(pushTimer);
        pushTimer = setTimeout(() => syncDocs([cur.uid]), 1500);
      }
    }).catch((e) => awp({ type: 'log', message: 'save: ' + e }));
    return saving;
  }

  /** The text layer under the text area: title lines, the dimmed paragraphs, proof and pencil marks, the caret. */
  function render() {
    const text = ta.value, caret = ta.selectionStart;
    const spans = [];
    const focusPara = prefs.focus_paragraph || (inFocus && prefs.typewriter_mode === 'always');
    if (focusPara) {
      const re = /\n\s*\n/g;
      let start = 0, m;
      const paras = [];
      while ((m = re.exec(text))) { paras.push([start, m.index]); start = m.index + m[0].length; }
      paras.push([start, text.length]);
      for (const [a, b] of paras) if (caret < a || caret > b) spans.push([a, b, 'dim']);
    }
    if (proofOn) for (const [a, b] of proofMarks(text)) spans.push([a, b, 'proof']);
    if (prefs.show_authorship) for (const s of pencilText) {
      for (let at = text.indexOf(s); s && at >= 0; at = text.indexOf(s, at + s.length)) spans.push([at, at + s.length, 'ai']);
    }
    const cuts = new Set([0, text.length, caret]);
    for (const [a, b] of spans) { cuts.add(a); cuts.add(b); }
    const points = [...cuts].sort((a, b) => a - b);
    let out = '';
    for (let i = 0; i < points.length; i++) {
      if (points[i] === caret) out += '<span id="caret"></span>';
      if (i + 1 >= points.length) break;
      const a = points[i], b = points[i + 1];
      const cls = spans.filter(([s, e]) => s <= a && e >= b).map((x) => x[2]);
      const piece = X.esc(text.slice(a, b));
      out += cls.length ? `<span class="${[...new Set(cls)].join(' ')}">${piece}</span>` : piece;
    }
    marks.innerHTML = out + (text.endsWith('\n') || !text ? ' ' : '');
  }

  /** Repeated words ("the the") and doubled spaces. */
  function proofMarks(text) {
    const out = [];
    for (const m of text.matchAll(/(?<![\p{L}\p{N}])([\p{L}\p{N}]+)([ \t]+)\1(?![\p{L}\p{N}])/giu)) out.push([m.index, m.index + m[0].length]);
    for (const m of text.matchAll(/(?<=\S) {2,}(?=\S)/g)) out.push([m.index, m.index + m[0].length]);
    return out;
  }

  /** Keeps the caret's line in the middle of the view while typewriter scrolling is on. */
  function typewriter() {
    const mode = prefs.typewriter_mode;
    if (!(mode === 'always' || (mode === 'focus' && inFocus))) return;
    const c = $('caret');
    if (c) scroller.scrollTop = c.offsetTop + $('sheet').offsetTop + marks.offsetTop - scroller.clientHeight / 2;
  }
  function scrollToCaret() {
    const c = $('caret');
    if (c) scroller.scrollTop = Math.max(0, c.offsetTop + marks.offsetTop - scroller.clientHeight / 3);
  }

  ta.addEventListener('input', () => {
    fit();
    render();
    typewriter();
    stats();
    const now = Date.now();
    if (now - lastTyping > 400) { lastTyping = now; awp({ type: 'typing' }); }
    clearTimeout(saveTimer);
    saveTimer = setTimeout(saveNow, 500);
  });
  document.addEventListener('selectionchange', () => {
    if (document.activeElement !== ta) return;
    render();
    typewriter();
    stats();
  });
  ta.addEventListener('blur', () => saveNow());
  addEventListener('keydown', (e) => {
    if (e.key !== 'Escape') return;
    if (!$('overlay').hidden) { closeOverlay(); return; }
    if (!$('panel').hidden) { closePanel(); return; }
    if (inFocus) awp({ type: 'exitFocus' });
  });
  addEventListener('resize', () => { fit(); render(); });

  /** Shows record d; the open draft is saved first. */
  async function load(d) {
    await saveNow();
    closePanel();
    closeOverlay();
    cur = { uid: d.uid, ySeq: d.y_seq || 0, snapSeq: d.snap_seq || 0 };
    let text = textOf(d);
    // A record read from json keeps its own title (a duplicate's "(copy)") in the title line.
    if (!d.y_state && d.title && d.title !== titleOf(text)) text = text.replace(/^(\s*# +).*/, (_, h) => h + d.title);
    saved = d.y_state || !text ? text : null;   // text read from json is saved as state at once
    setText(text);
    ta.setSelectionRange(0, 0);
    scroller.scrollTop = 0;
    stats();
    if (d.recovered) await store('recovered.done', { uid: d.uid });
    if (saved === null && text) saveNow();
    if (!loadedOnce) { loadedOnce = true; awp({ type: 'loaded' }); }
    // Signed in, a draft the server holds a newer copy of is fetched now.
    if (signedIn && (d.remote_seq > d.y_seq || (d.on_server && !d.y_state))) syncDocs([d.uid]);
  }

  // ---- sync ----

  /** One draft with the server: local edits go up, a newer server copy comes down. */
  async function syncOne(uid) {
    const open = uid === cur.uid;
    if (open) await saveNow();
    const rec = await store('get', { uid });
    if (!rec) return;
    const pending = (await store('pending.list', { uid })) || [];
    const text = textOf(rec), d = describe(text);
    if (open) awp({ type: 'sync', uid, state: 'syncing', here: [] });
    let here = [];
    if (pending.length || (!rec.on_server && (rec.y_state || rec.json))) {
      const state = X.b64.encode(text);
      let r;
      try { r = await call('PUT', '/docs/' + uid, { state, title: d.title, words: d.words, lang: d.lang }); } catch (e) {
        if (e.status === 404) { if (pending.length) awp({ type: 'gone', uid, edits: true }); return; }
        throw e;
      }
      here = r.here || [];
      await store('save', { uid, state, y_seq: r.y_seq, snap_seq: r.y_seq, title: d.title, plain: d.plain, words: d.words, lang: d.lang });
      const upTo = {};
      for (const p of pending) upTo[p.client] = Math.max(upTo[p.client] || 0, p.cs);
      for (const [c, n] of Object.entries(upTo)) await store('pending.ack', { uid, client: c, upTo: n });
      await store('onServer', { uid });
      // Edits made while the request was out are saved again, so they go up next.
      if (open) { cur.ySeq = cur.snapSeq = r.y_seq; saved = text; if (ta.value !== text) saveNow(); }
    } else if (rec.remote_seq > rec.y_seq || (rec.on_server && !rec.y_state)) {
      let g;
      try { g = await call('GET', '/docs/' + uid); } catch (e) { if (e.status === 404) return; throw e; }
      here = g.here || [];
      if (open && ta.value !== text) return;   // typed meanwhile: the local text goes up next
      const gt = g.state ? X.b64.decode(g.state) : '', gd = describe(gt);
      await store('save', { uid, state: g.state || X.b64.encode(''), y_seq: g.y_seq, snap_seq: g.y_seq, title: gd.title, plain: gd.plain, words: gd.words, lang: gd.lang });
      if (open) {
        cur.ySeq = cur.snapSeq = g.y_seq;
        saved = gt;
        const at = ta.selectionStart;
        setText(gt);
        ta.setSelectionRange(Math.min(at, gt.length), Math.min(at, gt.length));
        stats();
      }
    } else if (rec.snap_seq < rec.y_seq) {
      await store('save', { uid, state: rec.y_state, y_seq: rec.y_seq, snap_seq: rec.y_seq, title: d.title, plain: d.plain, words: d.words, lang: d.lang });
      if (open) cur.snapSeq = rec.y_seq;
    }
    if (open) awp({ type: 'sync', uid, state: 'synced', here });
  }

  let syncing = Promise.resolve();
  function syncDocs(uids) {
    syncing = syncing.then(async () => {
      if (!signedIn) return;
      for (const uid of uids) {
        try { await syncOne(uid); } catch (e) {
          // Signed out by the server, or no connection: the round stops here.
          awp({ type: 'sync', uid: cur.uid, state: e.status === 401 ? 'signed-out' : 'offline', here: [] });
          return;
        }
        awp({ type: 'synced', uid });
      }
    });
    return syncing;
  }

  // ---- editing commands ----

  /** Replaces [a, b) with s, as one undoable edit, and selects [selA, selB) after. */
  function replace(a, b, s, selA, selB) {
    ta.focus();
    ta.setSelectionRange(a, b);
    if (!document.execCommand('insertText', false, s)) ta.setRangeText(s, a, b, 'end');
    ta.setSelectionRange(selA ?? a + s.length, selB ?? selA ?? a + s.length);
    ta.dispatchEvent(new Event('input'));
  }

  const BLOCK = /^(#{1,6} +|> ?|[-*] \[[ xX]\] |[-*] |\d+[.)] )/;
  function format(kind) {
    const text = ta.value;
    const a = text.lastIndexOf('\n', ta.selectionStart - 1) + 1;
    let b = text.indexOf('\n', Math.max(ta.selectionEnd - (ta.selectionEnd > ta.selectionStart ? 1 : 0), ta.selectionStart));
    if (b < 0) b = text.length;
    const lines = text.slice(a, b).split('\n').map((l) => l.replace(BLOCK, ''));
    let out;
    if (kind === 'code') out = '```\n' + lines.join('\n') + '\n```';
    else {
      const prefix = { text: '', h1: '# ', h2: '## ', h3: '### ', bullet: '- ', todo: '- [ ] ', quote: '> ' }[kind];
      out = lines.map((l, i) => (kind === 'numbered' ? `${i + 1}. ` : prefix ?? '') + l).join('\n');
    }
    replace(a, b, out, a + out.length);
  }

  function rename() {
    const text = ta.value;
    const lead = text.search(/\S|$/);
    if (/^# /.test(text.slice(lead))) {
      const end = text.indexOf('\n', lead);
      ta.focus();
      ta.setSelectionRange(lead + 2, end < 0 ? text.length : end);
      render();
      scrollToCaret();
    } else replace(0, 0, '# \n', 2, 2);
  }

  function tidy() {
    const text = ta.value;
    const next = text.split('\n').map((l) => l.replace(/[ \t]+$/, '')).join('\n').replace(/\n{3,}/g, '\n\n').replace(/^\n+/, '').replace(/\n+$/, '');
    if (next === text) return false;
    replace(0, text.length, next, Math.min(ta.selectionStart, next.length));
    return true;
  }

  // ---- panels ----

  let panelKind = null;
  function openPanel(kind, title) {
    panelKind = kind;
    $('panel').hidden = false;
    document.body.classList.add('panel');
    $('panel-title').textContent = title;
    $('panel-close').textContent = t('app.action.close');
    $('panel-body').innerHTML = '';
    awp({ type: 'panel', kind });
    return $('panel-body');
  }
  function closePanel() {
    if ($('panel').hidden) return;
    $('panel').hidden = true;
    document.body.classList.remove('panel');
    panelKind = null;
    awp({ type: 'panel', kind: null });
  }
  $('panel-close').addEventListener('click', () => { closePanel(); ta.focus(); });

  const el = (tag, props, ...kids) => {
    const e = Object.assign(document.createElement(tag), props || {});
    for (const k of kids) e.append(k);
    return e;
  };
  const note = (text) => el('p', { className: 'note', textContent: text });

  function outline() {
    const body = openPanel('outline', t('cmd.read.outline'));
    const heads = [...ta.value.matchAll(/^(#{1,3}) +(.+)$/gm)];
    if (!heads.length) { body.append(note(t('page.outline.empty'))); return; }
    for (const h of heads) {
      const b = el('button', { className: 'item', type: 'button', textContent: h[2] });
      b.style.paddingLeft = 8 + (h[1].length - 1) * 14 + 'px';
      b.addEventListener('click', () => { ta.focus(); ta.setSelectionRange(h.index, h.index); render(); scrollToCaret(); });
      body.append(b);
    }
  }

  function reader() {
    const body = openPanel('read', t('cmd.read.reader'));
    body.append(el('div', { className: 'read', innerHTML: X.html(ta.value) }));
  }

  async function history() {
    const body = openPanel('history', t('cmd.doc.history'));
    try {
      await syncDocs([cur.uid]);
      const { versions } = await call('GET', `/docs/${cur.uid}/versions`);
      if (!versions.length) { body.append(note(t('page.history.empty'))); return; }
      for (const v of versions) {
        const b = el('button', { className: 'item', type: 'button' },
          el('div', { textContent: v.title || t('editor.new') }),
          el('div', { className: 'note', textContent: new Date(v.created_at).toLocaleString(boot.lang) + ' · ' + t('library.words', null, v.words) }));
        b.title = t('page.history.restore');
        b.addEventListener('click', async () => {
          const got = await call('GET', `/docs/${cur.uid}/versions/${v.id}`);
          const text = got.state ? X.b64.decode(got.state) : '';
          replace(0, ta.value.length, text, 0);
          toast(t('page.history.restored'));
        });
        body.append(b);
      }
    } catch (e) { body.append(note(e.status === 404 ? t('page.history.empty') : t('page.pencil.failed'))); }
  }

  /** One pencil call; the reply goes into box. */
  async function ask(kind, text, question, box) {
    box.className = 'reply note';
    box.textContent = t('page.pencil.waiting');
    try {
      const r = await call('POST', '/pencil', { kind, text, question });
      awp({ type: 'quota', quota: r.quota });
      box.className = 'reply';
      box.textContent = r.reply;
      return r.reply;
    } catch (e) {
      box.textContent = '';
      if (e.status === 402) {
        const link = el('a', { href: '#', textContent: t('page.plan') });
        link.addEventListener('click', (ev) => { ev.preventDefault(); awp({ type: 'open', path: '/membership' }); });
        box.append(t('page.pencil.quota') + ' ', link);
      } else box.textContent = e.status === 401 ? t('mac.status.signin_again') : t('page.pencil.failed');
      return null;
    }
  }

  function askPanel(selection) {
    const body = openPanel('ask', t('cmd.pencil.ask'));
    const sel = selection ?? ta.value.slice(ta.selectionStart, ta.selectionEnd);
    const range = [ta.selectionStart, ta.selectionEnd];
    if (sel) body.append(el('blockquote', { className: 'note', textContent: sel.length > 200 ? sel.slice(0, 200) + '…' : sel }));
    const q = el('textarea', { className: 'field', rows: 3, placeholder: t('page.ask.placeholder') });
    const reply = el('div');
    const send = el('button', { className: 'primary', type: 'button', textContent: t('page.ask.send') });
    send.addEventListener('click', () => ask('ask', sel || ta.value, q.value, reply));
    const row = el('div', { className: 'row' }, send);
    if (sel) {
      // The pencil's edit replaces the selection it was asked about.
      const improve = el('button', { type: 'button', textContent: t('page.ask.improve') });
      improve.addEventListener('click', async () => {
        const out = await ask('edit', sel, '', reply);
        if (out == null || ta.value.slice(range[0], range[1]) !== sel) return;
        pencilText.add(out);
        replace(range[0], range[1], out);
      });
      row.append(improve);
    }
    body.append(q, row, reply);
    q.focus();
  }

  function reviewPanel() {
    const body = openPanel('review', t('cmd.pencil.review'));
    const reply = el('div');
    const again = el('button', { type: 'button', textContent: t('page.review.again') });
    again.addEventListener('click', () => ask('review', ta.value, '', reply));
    body.append(el('div', { className: 'row' }, again), reply);
    ask('review', ta.value, '', reply);
  }

  async function habits() {
    const body = openPanel('habits', t('cmd.write.habits'));
    try {
      const { days } = await call('GET', '/me/habits');
      if (!days.length) { body.append(note(t('page.habits.empty'))); return; }
      const most = Math.max(1, ...days.map((d) => d.words));
      const total = days.reduce((n, d) => n + d.words, 0);
      body.append(note(t('page.habits.total', { days: days.length }, total)));
      for (const d of days.slice(-30)) {
        const bar = el('div', { className: 'bar' });
        bar.style.width = Math.max(2, Math.round((d.words / most) * 100)) + '%';
        body.append(el('div', { textContent: `${d.date} · ${t('library.words', null, d.words)}` }), bar);
      }
    } catch (e) { body.append(note(t('page.pencil.failed'))); }
  }

  // ---- overlays: starter form, break timer, session ----

  function openOverlay() {
    $('overlay').hidden = false;
    const card = $('overlay-card');
    card.innerHTML = '';
    return card;
  }
  function closeOverlay() {
    if ($('overlay').hidden) return;
    $('overlay').hidden = true;
    clearInterval(restTimer);
  }

  const LANGS = [['en', 'English'], ['zh', '简体中文'], ['ja', '日本語'], ['es', 'Español']];
  const options = (list) => list.map(([v, label]) => el('option', { value: v, textContent: label }));
  const split = (s) => s.split(',').map((x) => x.trim()).filter((x) => x);

  /** The starter's form; submitting writes the draft from the answers. A locked one stays locked. */
  function starter(def) {
    const card = openOverlay();
    card.append(el('h2', { textContent: def.title }), note(def.about));
    const form = el('form');
    const inputs = [];
    for (const f of def.fields || []) {
      const id = 'f-' + f.key;
      let input;
      if (f.type === 'select') input = el('select', { id }, ...options(f.options.map((o) => [o, o])));
      else if (f.type === 'textarea') input = el('textarea', { id, className: 'field', rows: 4, placeholder: f.placeholder });
      else input = el('input', { id, type: 'text', placeholder: f.placeholder });
      input.required = !!f.required;
      input.disabled = !!def.locked;
      inputs.push([f, input]);
      form.append(el('label', { htmlFor: id, textContent: f.label + (f.required ? ' *' : '') }), input);
    }
    const opts = {};
    const opt = (key, label, list) => {
      if (!def.opts || !def.opts[key]) return;
      const s = el('select', { id: 'o-' + key, disabled: !!def.locked }, ...options(list));
      if (key === 'lang') s.value = boot.locale || 'en';
      else s.selectedIndex = Math.min(1, list.length - 1);
      opts[key] = s;
      form.append(el('label', { htmlFor: s.id, textContent: label }), s);
    };
    opt('tone', t('page.starter.tone'), split(t('page.starter.tone.options')).map((x) => [x, x]));
    opt('length', t('page.starter.length'), split(t('page.starter.length.options')).map((x) => [x, x]));
    opt('lang', t('app.account.language'), LANGS);
    const submit = el('button', { className: 'primary', type: 'submit', textContent: t('page.starter.create'), disabled: !!def.locked });
    const cancel = el('button', { type: 'button', textContent: t('app.action.cancel') });
    cancel.addEventListener('click', () => { closeOverlay(); ta.focus(); });
    if (def.locked) {
      const link = el('a', { href: '#', textContent: t('page.plan') });
      link.addEventListener('click', (e) => { e.preventDefault(); awp({ type: 'open', path: '/membership' }); });
      form.prepend(el('p', {}, t('page.starter.locked') + ' ', link));
    }
    form.append(el('div', { className: 'row' }, cancel, submit));
    form.addEventListener('submit', (e) => {
      e.preventDefault();
      if (def.locked) return;
      const missing = inputs.find(([f, input]) => f.required && !input.value.trim());
      if (missing) { missing[1].focus(); toast(t('page.starter.required')); return; }
      const lines = [];
      const first = inputs.find(([f, i]) => f.type === 'text' && i.value.trim());
      lines.push('# ' + (first ? first[1].value.trim() : def.title), '');
      const meta = Object.values(opts).map((s) => s.options[s.selectedIndex].textContent);
      if (meta.length) lines.push('*' + meta.join(' · ') + '*', '');
      for (const [f, input] of inputs) {
        const v = input.value.trim();
        if (!v || (first && input === first[1])) continue;
        if (f.type === 'textarea') lines.push('## ' + f.label, '', ...v.split('\n').filter((l) => l.trim()).map((l) => '- ' + l.trim()), '');
        else lines.push(`**${f.label}:** ${v}`, '');
      }
      closeOverlay();
      replace(0, ta.value.length, lines.join('\n').trimEnd() + '\n');
      saveNow();
    });
    card.append(form);
    if (!def.locked && inputs.length) inputs[0][1].focus();
  }

  let restTimer = 0;
  const clock = (s) => `${Math.floor(s / 60)}:${String(s % 60).padStart(2, '0')}`;
  function rest() {
    const card = openOverlay();
    let left = 5 * 60;
    const big = el('div', { className: 'big', textContent: clock(left) });
    const back = el('button', { className: 'primary', type: 'button', textContent: t('page.rest.skip') });
    back.addEventListener('click', () => { closeOverlay(); ta.focus(); });
    card.append(el('h2', { textContent: t('page.rest.title') }), big, el('div', { className: 'row' }, back));
    clearInterval(restTimer);
    restTimer = setInterval(() => {
      left--;
      big.textContent = clock(Math.max(0, left));
      if (left <= 0) { clearInterval(restTimer); closeOverlay(); ta.focus(); }
    }, 1000);
  }

  let session = null;
  function sessionPanel() {
    let settings = { minutes: 25, goal: 500 };
    try { Object.assign(settings, JSON.parse(boot.mac_session || '{}')); } catch (e) { /* defaults */ }
    const body = openPanel('session', t('cmd.write.session'));
    const minutes = el('input', { id: 's-min', type: 'number', min: 1, max: 240, value: settings.minutes });
    const goal = el('input', { id: 's-goal', type: 'number', min: 0, step: 50, value: settings.goal });
    const status = el('p', { className: 'note' });
    const go = el('button', { className: 'primary', type: 'button' });
    const keep = () => {
      settings = { minutes: Math.max(1, +minutes.value || 25), goal: Math.max(0, +goal.value || 0) };
      boot.mac_session = JSON.stringify(settings);
      awp({ type: 'sessionSettings', json: boot.mac_session });
    };
    minutes.addEventListener('change', keep);
    goal.addEventListener('change', keep);
    const show = () => {
      go.textContent = session ? t('page.session.stop') : t('page.session.start');
      if (!session) return;
      const written = Math.max(0, countWords(plainOf(ta.value)) - session.startWords);
      const left = Math.max(0, Math.round((session.end - Date.now()) / 1000));
      status.textContent = t('page.session.progress', { words: written, goal: session.goal, time: clock(left) });
      if (left === 0) {
        clearInterval(session.timer);
        status.textContent = t('page.session.done', { words: written, minutes: session.minutes });
        session = null;
        go.textContent = t('page.session.start');
      }
    };
    go.addEventListener('click', () => {
      if (session) { clearInterval(session.timer); session = null; status.textContent = ''; show(); return; }
      keep();
      session = { end: Date.now() + settings.minutes * 60000, minutes: settings.minutes, goal: settings.goal,
        startWords: countWords(plainOf(ta.value)), timer: setInterval(show, 1000) };
      show();
      ta.focus();
    });
    body.append(el('label', { htmlFor: 's-min', textContent: t('page.session.minutes') }), minutes,
      el('label', { htmlFor: 's-goal', textContent: t('page.session.goal') }), goal, el('div', { className: 'row' }, go), status);
    show();
  }

  let toastTimer = 0;
  function toast(text) {
    $('toast').textContent = text;
    $('toast').hidden = false;
    clearTimeout(toastTimer);
    toastTimer = setTimeout(() => { $('toast').hidden = true; }, 2500);
  }

  function applyPrefs(p) {
    prefs = Object.assign({}, prefs, p);
    for (const k of ['theme', 'font', 'size', 'width', 'para']) if (prefs[k]) document.body.dataset[k] = prefs[k];
    fit();
    render();
  }

  // ---- what the app calls ----

  window.awpMac = {
    load,
    async flush() { await saveNow(); return cur.uid ? store('get', { uid: cur.uid }) : null; },
    place: () => ({ uid: cur.uid, caret: ta.selectionStart, scroll: scroller.scrollTop }),
    setPrefs: applyPrefs,
    setFocus(on, w) {
      inFocus = !!on;
      document.body.classList.toggle('focus', inFocus);
      if (inFocus && w) document.body.style.setProperty('--focus-measure', Math.round(Math.min(Math.max(w * 0.45, 560), 900)) + 'px');
      fit();
      render();
      typewriter();
    },
    focus: () => ta.focus(),
    setAccount(on) { signedIn = !!on; if (!on) clearTimeout(pushTimer); },
    exportAs(f) {
      const text = ta.value, title = titleOf(text) || hintOf(text) || t('editor.new');
      switch (f) {
        case 'md': return { text };
        case 'html': return { text: X.htmlDocument(text, title, langOf(text), prefs.para) };
        case 'docx': return { base64: X.docx(text) };
        case 'rich': return { html: X.html(text), text: plainOf(text) };
        case 'wechat': return { html: `<section style="font-family:-apple-system,'PingFang SC','Microsoft YaHei',sans-serif;color:#333">${X.html(text, X.WECHAT)}</section>`, text: plainOf(text) };
        default: return null;
      }
    },
    format,
    rename,
    tidy,
    duplicate() {
      const text = ta.value, d = describe(text);
      return { json: JSON.stringify({ text }), title: d.title, plain: d.plain, words: d.words, lang: d.lang };
    },
    markdownFor(d) { const text = textOf(d); return { title: titleOf(text) || (d && d.title) || '', text }; },
    starter,
    syncDocs,
    panel(kind) {
      if (kind === panelKind && kind !== 'ask') { closePanel(); return; }
      ({ outline, read: reader, history, ask: () => askPanel(), review: reviewPanel, session: sessionPanel, habits }[kind] || (() => {}))();
    },
    pencil() {
      if (!signedIn) { awp({ type: 'pencil' }); return; }
      askPanel();
    },
    async saveVersion() {
      await syncDocs([cur.uid]);
      const text = ta.value, d = describe(text);
      try {
        await call('POST', `/docs/${cur.uid}/versions`, { state: X.b64.encode(text), title: d.title, words: d.words });
        toast(t('page.version.saved'));
      } catch (e) { toast(t('page.pencil.failed')); }
    },
    aloud() {
      if (speechSynthesis.speaking) { speechSynthesis.cancel(); awp({ type: 'reading', on: false }); return; }
      const u = new SpeechSynthesisUtterance(plainOf(ta.value));
      u.lang = { zh: 'zh-CN', ja: 'ja-JP', es: 'es-ES' }[langOf(ta.value)] || 'en-US';
      u.onend = u.onerror = () => awp({ type: 'reading', on: false });
      awp({ type: 'reading', on: true });
      speechSynthesis.speak(u);
    },
    session: sessionPanel,
    rest,
    grid() { document.body.classList.toggle('grid'); },
    proof() {
      proofOn = !proofOn;
      render();
      if (proofOn) { const n = proofMarks(ta.value).length; toast(n ? t('page.proof.found', null, n) : t('page.proof.none')); }
    },
    habits,
  };

  // ---- boot ----

  ta.placeholder = t('page.placeholder');
  applyPrefs(boot.prefs || {});
  awp({ type: 'script' });
  const first = boot.mac_doc || { uid: '' };
  awp({ type: 'ready', uid: first.uid });
  load(first).then(() => {
    const place = boot.mac_place;
    if (place && place.uid === first.uid) {
      ta.focus();
      ta.setSelectionRange(place.caret || 0, place.caret || 0);
      render();
      scroller.scrollTop = place.scroll || 0;
    }
  });
})();
