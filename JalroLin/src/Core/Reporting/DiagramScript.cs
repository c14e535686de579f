/*
 * Holds a JavaScript string that draws the project diagrams once it sits in a page that defines D,
 * BY, esc, go and track. Most numbered builders read D and BY to collect node names and [from, to]
 * edge pairs. They hand these to renderGraph, which calls layout for positions and returns SVG
 * markup whose ids carry a counter value such as g1 or g2. Only after that markup is inserted does
 * wireDiagrams attach zoom, pan, fit and hover dimming to every .diagwrap, and zoomFit refits one
 * diagram by id. The treemap and array-index builders emit their HTML directly without layout.
 */
using System;

namespace JalroLin.Core.Reporting
{
    /// <summary>
    /// Shared diagram script: the type palette, the layered layout, the SVG renderer, pan/zoom and
    /// hover wiring, and the numbered diagram builders. CallMapScript reads TYPE_COLOR, esc and
    /// zoomFit from here at call time, so both strings must end up in the same page scope before
    /// any diagram is built.
    /// </summary>
    internal static class DiagramScript
    {
        /// <summary>
        /// The verbatim literal turns each doubled quote into one quote in the script. layout
        /// assigns layers by relaxing every edge for up to min(node count, 30) passes, so a cycle
        /// stops deepening at that cap. For edges A→B, B→C and A→C it gives A layer 0, B layer 1
        /// and C layer 2, placing C at x = 2*(190+110) = 600. Six alternating sweeps then reorder
        /// each column by the average order of its callers or callees. Shorter columns shift down
        /// by half their shortfall in rows. diagTagFlow adds its hub to BY only for the renderGraph
        /// call, so the hub is coloured as a tag table, then deletes it.
        /// </summary>
        public const string Js = @"
// ── shared palette, keyed to block type ────────────────────────────────────
const TYPE_COLOR = {
  OB:'#3ddc97', FB:'#4da3ff', FC:'#a78bfa', GlobalDB:'#ffb020',
  InstanceDB:'#f59e0b', PlcStruct:'#22d3ee', PlcTagTable:'#f472b6',
  PlcForceTable:'#94a3b8', missing:'#ff5c5c'
};
const typeOf = n => (BY[n] ? BY[n].type : 'missing');
const colorOf = n => TYPE_COLOR[typeOf(n)] || '#94a3b8';

// ── layered layout with barycentre crossing reduction ──────────────────────
function layout(nodes, edges, opts){
  opts = opts || {};
  const NW = opts.nodeWidth || 190, NH = 26, GAPX = opts.gapX || 110, GAPY = opts.gapY || 14;

  const out = {}, inn = {};
  nodes.forEach(n => { out[n] = []; inn[n] = []; });
  edges.forEach(([f,t]) => { if(out[f] && inn[t]){ out[f].push(t); inn[t].push(f); } });

  // Layer = longest path from a root, so a callee always sits right of every caller.
  const layer = {};
  const roots = opts.roots && opts.roots.length
      ? opts.roots.filter(r => nodes.includes(r))
      : nodes.filter(n => inn[n].length === 0);
  nodes.forEach(n => layer[n] = 0);
  roots.forEach(r => layer[r] = 0);
  for(let pass = 0; pass < Math.min(nodes.length, 30); pass++){
    let moved = false;
    edges.forEach(([f,t]) => {
      if(layer[t] < layer[f] + 1){ layer[t] = layer[f] + 1; moved = true; }
    });
    if(!moved) break;
  }

  const cols = {};
  nodes.forEach(n => (cols[layer[n]] = cols[layer[n]] || []).push(n));
  const depths = Object.keys(cols).map(Number).sort((a,b)=>a-b);

  // Barycentre ordering: repeatedly place each node at the average position of its
  // neighbours in the previous layer. A handful of sweeps removes most crossings.
  const order = {};
  depths.forEach(d => cols[d].forEach((n,i) => order[n] = i));
  for(let sweep = 0; sweep < 6; sweep++){
    const forward = sweep % 2 === 0;
    (forward ? depths : [...depths].reverse()).forEach(d => {
      const peers = forward ? inn : out;
      cols[d].sort((a,b) => bary(a) - bary(b));
      cols[d].forEach((n,i) => order[n] = i);
      function bary(n){
        const p = peers[n].filter(x => order[x] != null);
        if(!p.length) return order[n] ?? 0;
        return p.reduce((s,x) => s + order[x], 0) / p.length;
      }
    });
  }

  const pos = {};
  depths.forEach(d => cols[d].forEach((n,i) => {
    pos[n] = { x: d*(NW+GAPX), y: i*(NH+GAPY), w: NW, h: NH, layer: d };
  }));

  // Centre each column vertically so the graph reads as a balanced tree.
  const tallest = Math.max(...depths.map(d => cols[d].length));
  depths.forEach(d => {
    const off = (tallest - cols[d].length) * (NH+GAPY) / 2;
    cols[d].forEach(n => pos[n].y += off);
  });

  return {
    pos,
    width:  depths.length * (NW+GAPX) - GAPX,
    height: tallest * (NH+GAPY) - GAPY
  };
}

// ── renderer ───────────────────────────────────────────────────────────────
let _gid = 0;
function renderGraph(nodes, edges, opts){
  opts = opts || {};
  if(!nodes.length) return '<div class=empty>Nothing to draw.</div>';

  const L = layout(nodes, edges, opts);
  const PAD = 26;
  const W = L.width + PAD*2, H = L.height + PAD*2;
  const id = 'g' + (++_gid);

  let e = '';
  edges.forEach(([f,t]) => {
    const a = L.pos[f], b = L.pos[t];
    if(!a || !b) return;
    const x1 = PAD+a.x+a.w, y1 = PAD+a.y+a.h/2, x2 = PAD+b.x-7, y2 = PAD+b.y+b.h/2;
    const mx = (x1+x2)/2;
    e += `<path class=""ed"" data-f=""${esc(f)}"" data-t=""${esc(t)}""
           d=""M${x1} ${y1} C${mx} ${y1} ${mx} ${y2} ${x2} ${y2}""
           marker-end=""url(#arw-${id})""/>`;
  });

  let n = '';
  nodes.forEach(k => {
    const p = L.pos[k]; if(!p) return;
    const c = colorOf(k), missing = !BY[k];
    const label = k.length > 23 ? k.slice(0,22)+'…' : k;
    const sub = missing ? 'body missing' : (typeOf(k) + (BY[k].networks ? ' · '+BY[k].networks.length+' net' : ''));
    n += `<g class=""nd${missing?' miss':''}"" data-n=""${esc(k)}"" transform=""translate(${PAD+p.x},${PAD+p.y})""
            onclick=""go('${esc(k)}')""><title>${esc(k)}</title>
        <rect width=""${p.w}"" height=""${p.h}"" rx=""6""/>
        <rect width=""3.5"" height=""${p.h}"" rx=""2"" fill=""${c}""/>
        <text x=""12"" y=""12"" class=""nl"">${esc(label)}</text>
        <text x=""12"" y=""21"" class=""ns"">${esc(sub)}</text></g>`;
  });

  const legend = [...new Set(nodes.map(typeOf))].map(t =>
    `<span class=lg><i style=""background:${TYPE_COLOR[t]||'#94a3b8'}""></i>${t}</span>`).join('');

  return `<div class=diag>
    <div class=diagbar>
      <span class=lgs>${legend}</span>
      <span class=hint>scroll = zoom · drag = pan · click a node to open it</span>
      <button onclick=""zoomFit('${id}')"">Fit</button>
    </div>
    <div class=diagwrap id=""wrap-${id}"">
      <svg id=""svg-${id}"" viewBox=""0 0 ${W} ${H}"" width=""${W}"" height=""${H}"">
        <defs><marker id=""arw-${id}"" viewBox=""0 0 8 8"" refX=""7"" refY=""4""
          markerWidth=""7"" markerHeight=""7"" orient=""auto"">
          <path d=""M0 0 L8 4 L0 8 z"" class=""arw""/></marker></defs>
        <g class=""zoomer"">${e}${n}</g>
      </svg>
    </div></div>`;
}

// Pan/zoom + hover highlighting are attached after the HTML lands in the DOM.
function wireDiagrams(){
  document.querySelectorAll('.diagwrap').forEach(wrap => {
    const svg = wrap.querySelector('svg'), g = svg.querySelector('.zoomer');
    let k = 1, tx = 0, ty = 0, dragging = false, sx = 0, sy = 0;
    const apply = () => g.setAttribute('transform', `translate(${tx},${ty}) scale(${k})`);

    wrap.onwheel = ev => {
      ev.preventDefault();
      const r = svg.getBoundingClientRect();
      const mx = (ev.clientX - r.left - tx) / k, my = (ev.clientY - r.top - ty) / k;
      const nk = Math.min(3, Math.max(0.15, k * (ev.deltaY < 0 ? 1.12 : 0.89)));
      tx -= (nk - k) * mx; ty -= (nk - k) * my; k = nk; apply();
    };
    wrap.onmousedown = ev => { if(ev.target.closest('.nd')) return;
      dragging = true; sx = ev.clientX - tx; sy = ev.clientY - ty; wrap.style.cursor='grabbing'; };
    window.addEventListener('mouseup', () => { dragging = false; wrap.style.cursor=''; });
    wrap.onmousemove = ev => { if(!dragging) return; tx = ev.clientX - sx; ty = ev.clientY - sy; apply(); };

    wrap._fit = () => {
      const bb = g.getBBox(), r = wrap.getBoundingClientRect();
      k = Math.min(r.width / (bb.width + 40), r.height / (bb.height + 40), 1.4);
      tx = (r.width - bb.width * k)/2 - bb.x * k;
      ty = (r.height - bb.height * k)/2 - bb.y * k;
      apply();
    };
    setTimeout(wrap._fit, 0);

    // Hovering a node dims everything not on one of its edges — the cheapest way to
    // read a dense graph without collapsing it.
    svg.querySelectorAll('.nd').forEach(node => {
      node.onmouseenter = () => {
        const name = node.dataset.n;
        const keep = new Set([name]);
        // '.ed' generic edge; '.ce' calls; '.de' data; '.te' type edges (Everything view).
        // All must be covered or a map dims its own links and isolating lights nothing.
        svg.querySelectorAll('.ed,.ce,.de,.te,.elbl').forEach(p => {
          const on = p.dataset.f === name || p.dataset.t === name;
          p.classList.toggle('hot', on); p.classList.toggle('cold', !on);
          if(on){ keep.add(p.dataset.f); keep.add(p.dataset.t); }
        });
        svg.querySelectorAll('.nd').forEach(x => x.classList.toggle('cold', !keep.has(x.dataset.n)));
      };
      node.onmouseleave = () => svg.querySelectorAll('.hot,.cold')
        .forEach(x => x.classList.remove('hot','cold'));
    });
  });
}
function zoomFit(id){ const w = document.getElementById('wrap-'+id); if(w && w._fit) w._fit(); }

// ── diagram builders ───────────────────────────────────────────────────────
function allEdges(){
  const e = [];
  D.blocks.forEach(b => (b.calls||[]).forEach(c => e.push([b.name, c.target])));
  return e;
}

// 1. Architecture: OBs and the layers directly beneath them.
function diagArchitecture(){
  const obs = D.manifest.filter(m => m.type==='OB').map(m => m.name);
  const nodes = new Set(obs), edges = [];
  obs.forEach(o => (BY[o]?.calls||[]).forEach(c => {
    nodes.add(c.target); edges.push([o, c.target]);
    (BY[c.target]?.calls||[]).forEach(c2 => { nodes.add(c2.target); edges.push([c.target, c2.target]); });
  }));
  return renderGraph([...nodes], edges, {roots: obs, gapX: 130});
}

// 2. Full call graph, optionally rooted at one block.
function diagCallGraph(root, depth){
  let nodes, edges = [];
  if(root && BY[root]){
    const seen = new Set([root]); let front = [root];
    for(let d = 0; d < (depth||3); d++){
      const next = [];
      front.forEach(n => (BY[n]?.calls||[]).forEach(c => {
        edges.push([n, c.target]);
        if(!seen.has(c.target)){ seen.add(c.target); next.push(c.target); }
      }));
      front = next;
    }
    nodes = [...seen];
  } else {
    edges = allEdges();
    nodes = [...new Set(edges.flat())];
  }
  const obs = D.manifest.filter(m => m.type==='OB').map(m => m.name);
  return renderGraph(nodes, edges, {roots: root ? [root] : obs});
}

// 3. Neighbourhood: callers → block → callees. The 'why am I here' view.
function diagNeighbourhood(name){
  if(!BY[name]) return '<div class=empty>Select a block.</div>';
  const nodes = new Set([name]), edges = [];
  D.blocks.forEach(b => (b.calls||[]).forEach(c => {
    if(c.target === name){ nodes.add(b.name); edges.push([b.name, name]); }
  }));
  (BY[name].calls||[]).forEach(c => { nodes.add(c.target); edges.push([name, c.target]); });
  return renderGraph([...nodes], edges, {roots: [...nodes].filter(n =>
    n !== name && edges.some(e => e[0] === n && e[1] === name)), gapX: 150});
}

// 4. Tag dataflow: writers → symbol → readers.
function diagTagFlow(sym){
  if(!sym) return '<div class=empty>Pick a tag.</div>';
  const q = sym.toLowerCase(), W = new Set(), R = new Set();
  D.blocks.forEach(b => (b.networks||[]).forEach(n => {
    if((n.writes||[]).some(s => s.toLowerCase().includes(q))) W.add(b.name);
    if((n.reads ||[]).some(s => s.toLowerCase().includes(q))) R.add(b.name);
  }));
  if(!W.size && !R.size) return '<div class=empty>No reads or writes found for that symbol.</div>';

  const hub = '◆ ' + sym;
  BY[hub] = {type:'PlcTagTable', name:hub};        // colour the hub like a tag
  const nodes = [...new Set([...W, hub, ...R])], edges = [];
  W.forEach(w => edges.push([w, hub]));
  R.forEach(r => { if(!W.has(r)) edges.push([hub, r]); });
  const html = renderGraph(nodes, edges, {roots: [...W], gapX: 170});
  delete BY[hub];
  return html;
}

// 5. UDT usage: which blocks declare members of each user-defined type.
function typeUsage(){
  const udts = D.manifest.filter(m => m.type==='PlcStruct').map(m => m.name);
  const set = new Set(udts.map(u => u.toLowerCase()));
  const uses = {};
  D.blocks.forEach(b => {
    const found = new Set();
    (function walk(ms){ (ms||[]).forEach(m => {
      const t = (m.type||'').replace(/^""|""$/g,'');
      if(set.has(t.toLowerCase())) found.add(t);
      walk(m.members);
    }); })((b.interface||[]).flatMap(s => s.members||[]));
    found.forEach(t => (uses[t] = uses[t] || []).push(b.name));
  });
  return uses;
}
function diagTypeUsage(){
  const uses = typeUsage();
  const top = Object.entries(uses).sort((a,b) => b[1].length - a[1].length).slice(0, 14);
  if(!top.length) return '<div class=empty>No user-defined types are referenced by any block interface.</div>';
  const nodes = new Set(), edges = [];
  top.forEach(([t, bs]) => { nodes.add(t); bs.slice(0,8).forEach(b => { nodes.add(b); edges.push([t, b]); }); });
  return renderGraph([...nodes], edges, {roots: top.map(t => t[0]), gapX: 160});
}

// 6. UDT composition: which types are built from which other types, including
//    through arrays. Array[..] of ""Udt"" is a composition edge exactly like a plain
//    member is, and treating the datatype as an opaque string hides every one of them.
function diagTypeComposition(){
  const udts = new Set(D.manifest.filter(m=>m.type==='PlcStruct').map(m=>m.name));
  const edges = [], nodes = new Set();
  udts.forEach(u => {
    const b = BY[u]; if(!b) return;
    (b.uses_types||[]).forEach(t => {
      if(!udts.has(t) || t===u) return;
      nodes.add(u); nodes.add(t); edges.push([u, t]);
    });
  });
  if(!edges.length) return '<div class=empty>No type is composed of another user-defined type.</div>';
  const roots = [...nodes].filter(n => !edges.some(e => e[1]===n));
  return renderGraph([...nodes], edges, {roots, gapX:150});
}

// 7. Structure treemap: what a DB or UDT is actually MADE of, sized by element count
//    so arrays dominate in proportion to how much they hold. A 16-element array of a
//    40-member struct is 640 leaves; a flat member list hides that completely.
function structLeaves(members, prefix, mult, out, depth){
  (members||[]).forEach(m => {
    const n = (prefix?prefix+'.':'') + m.name;
    const count = (m.array && m.array.elements) ? m.array.elements : 1;
    const total = mult * count;
    if(m.members && m.members.length) structLeaves(m.members, n, total, out, depth+1);
    else if(m.is_user_type && BY[m.element_type]) {
      // Expand a UDT reference into the type's own members so the size is real.
      const t = BY[m.element_type];
      const sub = (t.interface||[]).flatMap(s=>s.members||[]);
      if(sub.length && depth < 4) structLeaves(sub, n, total, out, depth+1);
      else out.push({path:n, size:total, type:m.element_type});
    }
    else out.push({path:n, size:total, type:m.element_type||m.type});
  });
}
function squarify(items, x, y, w, h, out){
  if(!items.length) return;
  if(items.length === 1){ out.push({...items[0], x, y, w, h}); return; }
  const total = items.reduce((s,i)=>s+i.size,0);
  let acc = 0, split = 1;
  for(let i=0;i<items.length;i++){ acc += items[i].size; if(acc >= total/2){ split = i+1; break; } }
  const a = items.slice(0,split), b = items.slice(split);
  const frac = a.reduce((s,i)=>s+i.size,0)/total;
  if(w >= h){ squarify(a,x,y,w*frac,h,out); squarify(b,x+w*frac,y,w*(1-frac),h,out); }
  else      { squarify(a,x,y,w,h*frac,out); squarify(b,x,y+h*frac,w,h*(1-frac),out); }
}
function diagStructure(name){
  const b = BY[name];
  if(!b || !b.interface) return '<div class=empty>Select a DB, UDT or block with an interface.</div>';

  const leaves = [];
  b.interface.forEach(s => structLeaves(s.members, '', 1, leaves, 0));
  if(!leaves.length) return '<div class=empty>No members.</div>';

  leaves.sort((p,q)=>q.size-p.size);
  const shown = leaves.slice(0,220);
  const boxes = [];
  const W = 1000, H = 460;
  squarify(shown, 0, 0, W, H, boxes);

  const totalEl = leaves.reduce((s,l)=>s+l.size,0);
  const palette = ['#4da3ff','#3ddc97','#ffb020','#a78bfa','#22d3ee','#f472b6','#f59e0b','#94a3b8'];
  const byType = {}; let ci = 0;
  const colFor = t => (byType[t] = byType[t] || palette[ci++ % palette.length]);

  let cells = '';
  boxes.forEach(bx => {
    if(bx.w < 1 || bx.h < 1) return;
    const c = colFor(bx.type || '?');
    const label = bx.path.split('.').pop();
    cells += `<g><rect x=""${bx.x}"" y=""${bx.y}"" width=""${bx.w-1}"" height=""${bx.h-1}"" rx=""2""
       fill=""${c}"" fill-opacity=""0.5"" stroke=""${c}"" stroke-width=""0.8""><title>${esc(bx.path)}
${esc(bx.type||'')} — ${bx.size} element(s)</title></rect>`;
    if(bx.w > 58 && bx.h > 16)
      cells += `<text x=""${bx.x+4}"" y=""${bx.y+12}"" style=""font:9.5px system-ui;fill:var(--fg)"">${
        esc(label.length>Math.floor(bx.w/6)?label.slice(0,Math.floor(bx.w/6)-1)+'…':label)}</text>`;
    cells += '</g>';
  });

  const legend = Object.entries(byType).slice(0,10).map(([t,c])=>
    `<span class=lg><i style=""background:${c}""></i>${esc(t)}</span>`).join('');

  return `<div class=diag>
    <div class=diagbar><span class=lgs>${legend}</span>
      <span class=hint>${leaves.length} leaf members · ${totalEl} elements after array expansion${
        leaves.length>220?' · showing the 220 largest':''}</span></div>
    <div style=""padding:10px""><svg viewBox=""0 0 ${W} ${H}"" style=""width:100%;height:460px"">${cells}</svg></div>
  </div>`;
}

// 8. Array index map: which elements of an array the program actually touches.
//    Sparse use of a large array is a real and common finding — an Array[0..1023]
//    where only a handful of indices are ever referenced.
function diagArrayUsage(){
  const arrays = {};
  D.blocks.forEach(b => (b.networks||[]).forEach(n => {
    ['writes','reads'].forEach(dir => (n[dir]||[]).forEach(s => {
      const m = s.match(/^(.*?)\[([^\]]*)\](.*)$/);
      if(!m) return;
      const base = m[1] + '[]' + m[3];
      (arrays[base] = arrays[base] || {lit:new Set(), varIdx:new Set(), w:0, r:0});
      const idx = m[2];
      if(/^-?\d+$/.test(idx)) arrays[base].lit.add(+idx); else arrays[base].varIdx.add(idx);
      arrays[base][dir === 'writes' ? 'w' : 'r']++;
    }));
  }));

  const rows = Object.entries(arrays)
    .sort((a,b) => (b[1].lit.size + b[1].varIdx.size) - (a[1].lit.size + a[1].varIdx.size))
    .slice(0, 26);
  if(!rows.length) return '<div class=empty>No indexed array access found.</div>';

  let h = `<div class=sub>Literal indices are drawn as cells; a variable index means the
     program walks the array in a loop, so every element is potentially touched.</div>`;
  h += '<table><tr><th>Array</th><th>Indices used</th><th>W</th><th>R</th><th></th></tr>';
  rows.forEach(([base,info]) => {
    const lits = [...info.lit].sort((a,b)=>a-b);
    const max = lits.length ? Math.max(...lits) : 0;
    const cells = lits.length && max <= 64
      ? Array.from({length:max+1},(_,i)=>
          `<span title=""[${i}]"" style=""display:inline-block;width:9px;height:9px;margin:1px;border-radius:2px;
            background:${info.lit.has(i)?'var(--accent)':'var(--line)'}""></span>`).join('')
      : lits.slice(0,20).map(i=>`<code>[${i}]</code>`).join(' ');
    const varNote = info.varIdx.size
      ? `<span class=tag>${[...info.varIdx].slice(0,3).map(esc).join(', ')}</span>` : '';
    h += `<tr><td class=mono>${esc(base)}</td><td>${cells} ${varNote}</td>
          <td>${info.w}</td><td>${info.r}</td>
          <td><a onclick=""track('${esc(base.replace('[]',''))}')"">track</a></td></tr>`;
  });
  return h + '</table>';
}

// 9. Instance tree: multi-instance FBs, including ARRAYS of FB instances such as
//    Array[""DRIVE_MIN""..""DRIVE_MAX""] of ""FB_AlarmCollectable"" — 16 live instances
//    that a plain call graph shows as a single edge.
function diagInstanceTree(){
  const rows = [];
  D.blocks.forEach(b => {
    (b.calls||[]).forEach(c => {
      if(c.block_type !== 'FB' || !c.instance) return;
      rows.push({owner:b.name, target:c.target, instance:c.instance, count:1});
    });
    // arrays of FB instances appear in the interface, not as call edges
    const scan = ms => (ms||[]).forEach(m => {
      if(m.is_user_type && m.array && BY[m.element_type] &&
         ['FB'].includes((BY[m.element_type]||{}).type))
        rows.push({owner:b.name, target:m.element_type, instance:m.name,
                   count:m.array.elements||'?', arr:true});
      scan(m.members);
    });
    (b.interface||[]).forEach(s => scan(s.members));
  });
  if(!rows.length) return '<div class=empty>No FB instances found.</div>';

  const nodes = new Set(), edges = [];
  rows.forEach(r => { nodes.add(r.owner); nodes.add(r.target); edges.push([r.owner, r.target]); });

  const multi = rows.filter(r => r.arr);
  let h = renderGraph([...nodes], edges, {gapX:150});
  h += `<h4>Instances (${rows.length})</h4><table>
        <tr><th>Owner</th><th>FB</th><th>Instance</th><th>Count</th></tr>` +
    rows.sort((a,b)=>(b.count===('?')?0:b.count)-(a.count===('?')?0:a.count)).slice(0,40).map(r=>
      `<tr><td><a onclick=""go('${esc(r.owner)}')"">${esc(r.owner)}</a></td>
       <td><a onclick=""go('${esc(r.target)}')"">${esc(r.target)}</a></td>
       <td class=mono>${esc(r.instance)}${r.arr?'[]':''}</td>
       <td>${r.count}${r.arr?' <span class=tag>array</span>':''}</td></tr>`).join('') + '</table>';
  if(multi.length)
    h += `<div class=callout><b>${multi.length} array(s) of FB instances.</b> Each is many live
      instances sharing one block — a single edge in the call graph but
      ${multi.map(m=>m.count).join(', ')} independent state machines at runtime.</div>`;
  return h;
}
";
    }
}
