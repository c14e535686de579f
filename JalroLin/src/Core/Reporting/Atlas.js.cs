/*
 * Holds, as a C# verbatim string, the JavaScript that indexes and renders the atlas views over the
 * global data object D. buildXref walks each block's calls, used types, per-network reads and
 * writes (plus array-wide base paths) and constants into the shared XREF and CONSTS maps. It then
 * regex-scans network text and interface member types for constant names, so it must run before
 * referencesTo or atlasView read those maps. buildLinkRe likewise fills LINK_RE from BY before
 * linkify changes anything. highlightView and focusHit share HITS and HIT for search navigation,
 * and atlasView assembles its panels from the index, the dependency matrix and the project map.
 */
namespace JalroLin.Core.Reporting
{
    /// <summary>
    /// Script for the dense single-screen view, cross-reference index and dependency matrix.
    /// </summary>
    internal static class AtlasScript
    {
        /// <summary>
        /// Inside this verbatim string each doubled quote reaches the script as one quote, and
        /// backslashes pass unchanged, so '\\b' becomes a regex word boundary. In diagMatrix,
        /// twelve passes each raise a callee's depth to one past its caller's where it is lower:
        /// chain A→B→C gives depths 0, 1, 2. A cell is a back-edge when the callee's depth is not
        /// greater than the caller's. Cell size is 760 divided by the block count, clamped to 7–15
        /// px, so 20 blocks get 15 and 200 get 7. focusHit wraps its index, so -1 with 5 hits
        /// selects the fifth.
        /// </summary>
        public const string Js = @"
// ═══════════════════════════════════════════════════════════════════════════
//  CROSS-REFERENCE INDEX
//  Built once, so every view can answer 'what touches this' without rescanning.
// ═══════════════════════════════════════════════════════════════════════════
const XREF = { writers:{}, readers:{}, callers:{}, callees:{}, typeUsers:{}, constUsers:{}, instances:{} };

function buildXref(){
  const add = (map, key, val) => { if(!key) return; (map[key] = map[key] || []).push(val); };

  D.blocks.forEach(b => {
    (b.calls||[]).forEach(c => {
      add(XREF.callers, c.target, {block:b.name, instance:c.instance, type:c.block_type});
      add(XREF.callees, b.name, {block:c.target, instance:c.instance, type:c.block_type});
      if(c.instance) add(XREF.instances, c.target, {owner:b.name, instance:c.instance});
    });

    (b.uses_types||[]).forEach(t => add(XREF.typeUsers, t, {block:b.name}));

    (b.networks||[]).forEach(n => {
      (n.writes||[]).forEach(s => add(XREF.writers, s, {block:b.name, net:n.index, title:n.title, scl:n.scl}));
      (n.reads ||[]).forEach(s => add(XREF.readers, s, {block:b.name, net:n.index, title:n.title, scl:n.scl}));
      // Base paths carry array-wide references so a query about Tank finds every element.
      (n.writes_base||[]).forEach(s => add(XREF.writers, s, {block:b.name, net:n.index, title:n.title, scl:n.scl, viaArray:true}));
      (n.reads_base ||[]).forEach(s => add(XREF.readers, s, {block:b.name, net:n.index, title:n.title, scl:n.scl, viaArray:true}));
    });

    (b.constants||[]).forEach(c => { CONSTS[c.name] = {value:c.value, table:b.name}; });
  });

  // Constants are referenced by name inside logic and inside array bounds; a plain
  // text scan is the only way to find them, and it is cheap enough done once.
  const names = Object.keys(CONSTS);
  if(names.length){
    const re = new RegExp('\\b(' + names.map(n=>n.replace(/[.*+?^${}()|[\]\\]/g,'\\$&')).join('|') + ')\\b','g');
    D.blocks.forEach(b => {
      const seen = new Set();
      (b.networks||[]).forEach(n => { let m; const s=(n.scl||'')+' '+(n.title||'');
        re.lastIndex=0; while((m=re.exec(s))) seen.add(m[1]); });
      const scanTypes = ms => (ms||[]).forEach(m => {
        if(m.type){ re.lastIndex=0; let x; while((x=re.exec(m.type))) seen.add(x[1]); }
        scanTypes(m.members); });
      (b.interface||[]).forEach(s => scanTypes(s.members));
      seen.forEach(c => add(XREF.constUsers, c, {block:b.name}));
    });
  }
}
const CONSTS = {};

/** Everything that refers to a block, from every angle. */
function referencesTo(name){
  return {
    callers:   XREF.callers[name]   || [],
    callees:   XREF.callees[name]   || [],
    typeUsers: XREF.typeUsers[name] || [],
    instances: XREF.instances[name] || []
  };
}

// ═══════════════════════════════════════════════════════════════════════════
//  LINKIFY — make identifiers clickable wherever they appear
// ═══════════════════════════════════════════════════════════════════════════
let LINK_RE = null;
function buildLinkRe(){
  // Longest-first so 'UDT_Drive_Status' wins over 'UDT_Drive'.
  const names = Object.keys(BY).filter(n => n.length > 3).sort((a,b)=>b.length-a.length);
  if(!names.length) return;
  LINK_RE = new RegExp('\\b(' + names.map(n=>n.replace(/[.*+?^${}()|[\]\\]/g,'\\$&')).join('|') + ')\\b','g');
}
/** Turns block/UDT names inside already-escaped HTML into navigation links. */
function linkify(escapedHtml){
  if(!LINK_RE || !escapedHtml) return escapedHtml;
  LINK_RE.lastIndex = 0;
  return escapedHtml.replace(LINK_RE, m => `<a class=xl onclick=""go('${m}')"">${m}</a>`);
}

// ═══════════════════════════════════════════════════════════════════════════
//  IN-VIEW SEARCH HIGHLIGHTING
// ═══════════════════════════════════════════════════════════════════════════
let HITS = [], HIT = 0;

function clearHighlight(){
  const v = document.querySelector('#view');
  v.querySelectorAll('mark.hit').forEach(m => {
    const t = document.createTextNode(m.textContent);
    m.parentNode.replaceChild(t, m);
  });
  v.normalize();
  HITS = []; HIT = 0;
}

/**
 * Wraps matches in the rendered view. Walks text nodes rather than touching innerHTML,
 * so existing links and syntax highlighting survive intact.
 */
function highlightView(q){
  clearHighlight();
  const bar = document.querySelector('#hitbar');
  if(!q || q.length < 2){ if(bar) bar.style.display='none'; return; }

  const v = document.querySelector('#view');
  const walker = document.createTreeWalker(v, NodeFilter.SHOW_TEXT, {
    acceptNode: n => (n.nodeValue && n.nodeValue.trim().length &&
                      !['SCRIPT','STYLE','MARK'].includes(n.parentNode.nodeName))
        ? NodeFilter.FILTER_ACCEPT : NodeFilter.FILTER_REJECT
  });

  const targets = [];
  let node;
  while((node = walker.nextNode())) targets.push(node);

  const ql = q.toLowerCase();
  // Capped: past a few thousand marks the DOM work costs more than the answer is worth.
  let budget = 3000;

  targets.forEach(t => {
    if(budget <= 0) return;
    const text = t.nodeValue, lower = text.toLowerCase();
    let i = lower.indexOf(ql);
    if(i < 0) return;

    const frag = document.createDocumentFragment();
    let last = 0;
    while(i >= 0 && budget > 0){
      if(i > last) frag.appendChild(document.createTextNode(text.slice(last, i)));
      const mk = document.createElement('mark');
      mk.className = 'hit';
      mk.textContent = text.slice(i, i + q.length);
      frag.appendChild(mk);
      HITS.push(mk); budget--;
      last = i + q.length;
      i = lower.indexOf(ql, last);
    }
    if(last < text.length) frag.appendChild(document.createTextNode(text.slice(last)));
    t.parentNode.replaceChild(frag, t);
  });

  if(bar){
    bar.style.display = HITS.length ? 'flex' : 'none';
    const c = document.querySelector('#hitcount');
    if(c) c.textContent = HITS.length ? `1 / ${HITS.length}` : '0';
  }
  if(HITS.length){ HIT = 0; focusHit(0); }
}
function focusHit(i){
  if(!HITS.length) return;
  HITS.forEach(h => h.classList.remove('on'));
  HIT = (i + HITS.length) % HITS.length;
  const h = HITS[HIT];
  h.classList.add('on');
  h.scrollIntoView({block:'center', behavior:'smooth'});
  const c = document.querySelector('#hitcount');
  if(c) c.textContent = `${HIT+1} / ${HITS.length}`;
}

// ═══════════════════════════════════════════════════════════════════════════
//  DEPENDENCY MATRIX (DSM)
// ═══════════════════════════════════════════════════════════════════════════
/**
 * Every call relationship as one cell. Ordered by call depth, so a well-layered
 * program collapses to a band below the diagonal and any upward cell is a
 * back-edge worth explaining.
 */
function diagMatrix(){
  const edges = [];
  D.blocks.forEach(b => (b.calls||[]).forEach(c => edges.push([b.name, c.target])));
  if(!edges.length) return '<div class=empty>No call edges.</div>';

  const names = [...new Set(edges.flat())];
  const depth = {}; names.forEach(n => depth[n] = 0);
  const obs = D.manifest.filter(m=>m.type==='OB').map(m=>m.name);
  for(let p=0;p<12;p++) edges.forEach(([f,t]) => { if(depth[t] < depth[f]+1) depth[t] = depth[f]+1; });

  const order = names.sort((a,b) => (depth[a]-depth[b]) || a.localeCompare(b));
  const pos = {}; order.forEach((n,i) => pos[n] = i);
  const N = order.length;

  const set = new Set(edges.map(([f,t]) => pos[f]+','+pos[t]));
  const back = edges.filter(([f,t]) => depth[t] <= depth[f]).length;

  const CELL = Math.max(7, Math.min(15, Math.floor(760 / N)));
  const LBL = 168;
  const W = LBL + N*CELL + 8, H = LBL + N*CELL + 8;

  let s = '';
  // grid
  for(let r=0;r<N;r++) for(let c=0;c<N;c++){
    if(!set.has(r+','+c)) continue;
    const upward = depth[order[c]] <= depth[order[r]];
    s += `<rect x=""${LBL+c*CELL}"" y=""${LBL+r*CELL}"" width=""${CELL-1}"" height=""${CELL-1}"" rx=""1.5""
      fill=""${upward?'var(--bad)':'var(--accent)'}"" fill-opacity=""${upward?0.9:0.75}"">
      <title>${esc(order[r])} → ${esc(order[c])}${upward?'  (back-edge)':''}</title></rect>`;
  }
  // diagonal
  for(let i=0;i<N;i++)
    s += `<rect x=""${LBL+i*CELL}"" y=""${LBL+i*CELL}"" width=""${CELL-1}"" height=""${CELL-1}""
           fill=""var(--line)"" fill-opacity=""0.55""/>`;
  // labels
  order.forEach((n,i) => {
    const short = n.length>26 ? n.slice(0,25)+'…' : n;
    s += `<text x=""${LBL-6}"" y=""${LBL+i*CELL+CELL-2}"" text-anchor=end
            style=""font:${Math.min(10,CELL)}px system-ui;fill:var(--dim);cursor:pointer""
            onclick=""go('${esc(n)}')"">${esc(short)}</text>`;
    s += `<text x=""${LBL+i*CELL+CELL-2}"" y=""${LBL-6}"" text-anchor=start
            transform=""rotate(-90 ${LBL+i*CELL+CELL-2} ${LBL-6})""
            style=""font:${Math.min(10,CELL)}px system-ui;fill:var(--dim);cursor:pointer""
            onclick=""go('${esc(n)}')"">${esc(short)}</text>`;
  });

  return `<div class=diag>
    <div class=diagbar>
      <span class=lgs>
        <span class=lg><i style=""background:var(--accent)""></i>calls downward (layered)</span>
        <span class=lg><i style=""background:var(--bad)""></i>back-edge / same layer (${back})</span>
        <span class=lg><i style=""background:var(--line)""></i>self</span>
      </span>
      <span class=hint>row calls column · ${N} blocks · ${edges.length} edges</span>
    </div>
    <div style=""overflow:auto;max-height:640px;padding:8px"">
      <svg viewBox=""0 0 ${W} ${H}"" style=""width:${Math.max(W,700)}px;height:${H}px"">${s}</svg>
    </div></div>`;
}

// ═══════════════════════════════════════════════════════════════════════════
//  PROJECT MAP — every artifact at once, grouped by folder
// ═══════════════════════════════════════════════════════════════════════════
function diagProjectMap(){
  const groups = {};
  D.manifest.forEach(m => {
    const g = m.group || '(root)';
    (groups[g] = groups[g] || []).push(m);
  });

  const LANG = {FBD:'#4da3ff', LAD:'#3ddc97', SCL:'#a78bfa', STL:'#f472b6',
                DB:'#ffb020', GRAPH:'#ff5c5c'};

  const entries = Object.entries(groups).sort((a,b)=>b[1].length-a[1].length);
  let h = `<div class=diagbar style=""border:1px solid var(--line);border-radius:9px 9px 0 0"">
    <span class=lgs>${Object.entries(LANG).map(([k,v])=>
      `<span class=lg><i style=""background:${v}""></i>${k}</span>`).join('')}</span>
    <span class=hint>every artifact · box size = networks · click to open</span></div>
    <div style=""border:1px solid var(--line);border-top:0;border-radius:0 0 9px 9px;padding:12px"">`;

  entries.forEach(([g, items]) => {
    h += `<div style=""margin-bottom:14px"">
      <div style=""font-size:11.5px;color:var(--dim);font-weight:650;margin-bottom:5px"">
        ${esc(g)} <span style=""opacity:.6"">(${items.length})</span></div>
      <div style=""display:flex;flex-wrap:wrap;gap:3px"">`;
    items.sort((a,b)=>(b.networks||0)-(a.networks||0)).forEach(m => {
      const n = m.networks || 0;
      const size = Math.max(15, Math.min(52, 15 + n*1.7));
      const col = LANG[m.lang] || '#94a3b8';
      const dim = m.fidelity==='native'||m.fidelity==='derived' ? 1 : 0.4;
      h += `<div onclick=""go('${esc(m.name)}')"" title=""${esc(m.name)}
${m.type} · ${m.lang||''} · ${n} network(s) · ${m.fidelity}""
        style=""width:${size}px;height:${size}px;border-radius:4px;cursor:pointer;
        background:${col};opacity:${dim};border:1px solid rgba(0,0,0,.25)""></div>`;
    });
    h += '</div></div>';
  });
  return h + '</div>';
}

// ═══════════════════════════════════════════════════════════════════════════
//  ATLAS — the dense single-screen view
// ═══════════════════════════════════════════════════════════════════════════
function atlasView(){
  const p = D.project, c = p.counts||{};

  // hottest globals by writer count — the shared state most worth understanding
  const hot = Object.entries(XREF.writers)
    .filter(([s]) => !s.startsWith('#'))
    .map(([s,w]) => [s, new Set(w.map(x=>x.block)).size, w.length])
    .filter(x => x[1] > 1)
    .sort((a,b) => b[1]-a[1]).slice(0, 12);

  // biggest arrays
  const arrs = [];
  D.blocks.forEach(b => {
    const w = ms => (ms||[]).forEach(m => {
      if(m.array && m.array.elements) arrs.push([b.name, m.name, m.element_type, m.array.elements]);
      w(m.members); });
    (b.interface||[]).forEach(s => w(s.members));
  });
  arrs.sort((a,b)=>b[3]-a[3]);

  // most-used UDTs
  const types = Object.entries(XREF.typeUsers).map(([t,u]) => [t, u.length])
    .sort((a,b)=>b[1]-a[1]).slice(0, 12);

  const panel = (title, body, span) =>
    `<div class=apanel style=""grid-column:span ${span||1}"">
       <div class=ah>${title}</div><div class=ab>${body}</div></div>`;

  const miniTable = rows => rows.length
    ? '<table class=mini>' + rows.join('') + '</table>'
    : '<div class=empty>None.</div>';

  let h = `<h2>Atlas</h2>
    <div class=sub>Everything at once. Every name is a link; search highlights inside this view.</div>
    <div class=agrid>`;

  h += panel('Coverage', donut(p.fidelity||{}, 132) +
    `<div style=""font-size:11.5px;color:var(--dim);margin-top:6px"">
      ${c.artifacts} artifacts · ${c.networks} networks<br>
      ${c.networks_empty||0} empty · ${c.code_blocks_without_logic||0} code blocks without logic</div>`);

  h += panel('Languages', bars(c.by_language||{}, ()=> '#4da3ff'));
  h += panel('Artifact types', bars(c.by_type||{}, k=>TYPE_COLOR[k]||'#4da3ff'));

  h += panel('Shared state — globals with more than one writer', miniTable(hot.map(([s,blocks,sites])=>
    `<tr><td class=mono><a onclick=""track('${esc(s)}')"">${esc(s)}</a></td>
     <td style=""text-align:right""><span class=""tag ${blocks>3?'unrepresentable':'derived'}"">${blocks} writers</span></td>
     <td style=""text-align:right;color:var(--dim)"">${sites} sites</td></tr>`)), 2);

  h += panel('Largest arrays (after expansion)', miniTable(arrs.slice(0,12).map(([b,n,t,cnt])=>
    `<tr><td><a onclick=""go('${esc(b)}')"">${esc(b)}</a><span style=""color:var(--dim)"">.${esc(n)}</span></td>
     <td class=mono style=""color:var(--dim)"">${esc(t||'')}</td>
     <td style=""text-align:right""><b>${cnt}</b></td></tr>`)), 2);

  h += panel('Most-used types', miniTable(types.map(([t,n])=>
    `<tr><td><a onclick=""go('${esc(t)}')"">${esc(t)}</a></td>
     <td style=""text-align:right"">${n}</td></tr>`)));

  h += panel('Unreachable', D.unreachable.length
    ? miniTable(D.unreachable.slice(0,12).map(n=>
        `<tr><td><a onclick=""go('${esc(n)}')"">${esc(n)}</a></td></tr>`)) +
      (D.unreachable.length>12?`<div class=empty>+${D.unreachable.length-12} more</div>`:'')
    : '<div class=empty>All reachable.</div>');

  h += panel('Program architecture', diagArchitecture(), 3);
  h += panel('Dependency matrix', diagMatrix(), 3);
  h += panel('Project map', diagProjectMap(), 3);

  return h + '</div>';
}
";
    }
}
