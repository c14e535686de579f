/*
 * Carries, as a C# constant, a JavaScript function that returns the system-map view as HTML with
 * an inline SVG. It sorts manifest entries into code blocks and global DBs, places connected code
 * blocks and OBs in columns by call depth, and clusters each column by folder. It lists tag tables
 * on a left rail and wraps DBs into rows underneath. Drawing runs clusters, headers, rail, data
 * edges, call edges, block nodes, then the DB bus, so later shapes paint over earlier ones.
 * Settings sit in the SM object; each checkbox or number input calls smSet, which stores the value
 * and calls render.
 */
namespace JalroLin.Core.Reporting
{
    /// <summary>
    /// The standalone program map: every block on one canvas, in scan order, with shared
    /// data along the bottom and physical I/O on the left, and the connections between
    /// them drawn as edges.
    /// </summary>
    internal static class SystemMapScript
    {
        /// <summary>
        /// In this verbatim string each doubled quote reaches the script as one quote. Depth starts
        /// at 0 for every code block, and each of 14 passes raises a callee to its caller's depth
        /// plus one when it is lower, so a chain OB1 to FB1 to FC1 ends at 0, 1, 2, and a call
        /// cycle stops growing after the 14th pass. Data edges key on the text before the first dot
        /// or bracket, so MotorDB.speed[2] links to MotorDB, and a block that both writes and reads
        /// a DB gets only the write edge.
        /// </summary>
        public const string Js = @"
let SM = { data:true, io:true, labels:true, minNet:0 };
function smSet(k,v){ SM[k]=v; render(); }

function systemMapView(){
  // ── classify ────────────────────────────────────────────────────────────
  const code = D.manifest.filter(m => ['OB','FB','FC'].includes(m.type)).map(m=>m.name);
  const dbs  = D.manifest.filter(m => ['GlobalDB'].includes(m.type)).map(m=>m.name);
  // A tag table earns a place on the rail if it carries tags OR constants. Filtering on
  // tags alone drops constant-only tables such as a Constants table — which is where the
  // array bounds and magic numbers actually live, so it is one of the most important
  // artifacts in the project.
  const tagTables = D.blocks
    .filter(b => (b.tags||[]).length || (b.constants||[]).length)
    .map(b=>b.name);

  const edges = [];
  D.blocks.forEach(b => (b.calls||[]).forEach(c => {
    if(code.includes(b.name) && code.includes(c.target)) edges.push([b.name, c.target]);
  }));

  // depth from the OBs = scan order
  const depth = {}; code.forEach(n => depth[n] = 0);
  const obs = D.manifest.filter(m=>m.type==='OB').map(m=>m.name);
  for(let p=0;p<14;p++) edges.forEach(([f,t]) => { if(depth[t] < depth[f]+1) depth[t] = depth[f]+1; });

  // blocks nobody calls and that call nobody are noise on this canvas
  const connected = new Set(edges.flat());
  const shown = code.filter(n => connected.has(n) || obs.includes(n))
                    .filter(n => (BY[n]?.networks?.length||0) >= SM.minNet);

  // ── group into folder clusters per depth column ────────────────────────
  const cols = {};
  shown.forEach(n => {
    const d = depth[n];
    const g = (BY[n]?.group_path) || '(root)';
    ((cols[d] = cols[d] || {})[g] = (cols[d][g] || [])).push(n);
  });

  const NW=176, NH=30, NGAP=4, CPAD=8, CHDR=15, CGAP=12, COLGAP=64;
  const IORAIL = SM.io && tagTables.length ? 150 : 0;

  const pos = {}, clusters = [];
  let x = IORAIL ? IORAIL + 40 : 16;
  let maxY = 0;

  Object.keys(cols).map(Number).sort((a,b)=>a-b).forEach(d => {
    let y = 34;
    const groups = Object.entries(cols[d]).sort((a,b)=>b[1].length-a[1].length);
    groups.forEach(([g, names]) => {
      names.sort();
      const h = CHDR + CPAD + names.length*(NH+NGAP) - NGAP + CPAD;
      clusters.push({x, y, w:NW+CPAD*2, h, label:g, count:names.length, depth:d});
      names.forEach((n,i) => pos[n] = {
        x: x+CPAD, y: y+CHDR+CPAD+i*(NH+NGAP), w:NW, h:NH
      });
      y += h + CGAP;
    });
    maxY = Math.max(maxY, y);
    x += NW + CPAD*2 + COLGAP;
  });

  const CANVW = x + 16;
  if(IORAIL) maxY = Math.max(maxY, 34 + tagTables.length*46);

  // ── data bus: global DBs along the bottom ──────────────────────────────
  const dbPos = {};
  let busY = maxY + 40;
  if(SM.data && dbs.length){
    const DBW = 168, DBH = 30, DBGAP = 10;
    const perRow = Math.max(1, Math.floor((CANVW - 32) / (DBW + DBGAP)));
    dbs.forEach((n,i) => dbPos[n] = {
      x: 16 + (i % perRow)*(DBW+DBGAP),
      y: busY + 22 + Math.floor(i/perRow)*(DBH+DBGAP),
      w: DBW, h: DBH
    });
  }
  const busRows = SM.data && dbs.length
      ? Math.ceil(dbs.length / Math.max(1, Math.floor((CANVW-32)/178))) : 0;
  const CANVH = (SM.data && dbs.length ? busY + 22 + busRows*40 + 20 : maxY + 20);

  // ── data edges: block ↔ global DB, aggregated to the DB root ───────────
  const dataEdges = [];
  if(SM.data){
    const dbSet = new Set(dbs);
    D.blocks.forEach(b => {
      if(!pos[b.name]) return;
      const w = new Set(), r = new Set();
      (b.networks||[]).forEach(n => {
        (n.writes||[]).forEach(s => { const root=s.split(/[.\[]/)[0]; if(dbSet.has(root)) w.add(root); });
        (n.reads ||[]).forEach(s => { const root=s.split(/[.\[]/)[0]; if(dbSet.has(root)) r.add(root); });
      });
      w.forEach(db => dataEdges.push([b.name, db, 'w']));
      r.forEach(db => { if(!w.has(db)) dataEdges.push([b.name, db, 'r']); });
    });
  }

  // ── draw ────────────────────────────────────────────────────────────────
  let s = '';

  // cluster containers
  clusters.forEach(c => {
    s += `<g class=cl><rect x=""${c.x}"" y=""${c.y}"" width=""${c.w}"" height=""${c.h}"" rx=""8""/>
      <text x=""${c.x+9}"" y=""${c.y+11}"" class=cll>${esc(
        c.label.length>26?c.label.slice(0,25)+'…':c.label)} · ${c.count}</text></g>`;
  });

  // column headers = scan order
  Object.keys(cols).map(Number).sort((a,b)=>a-b).forEach((d,i) => {
    const cx = (IORAIL?IORAIL+40:16) + i*(NW+CPAD*2+COLGAP);
    s += `<text x=""${cx}"" y=""20"" class=colh>${d===0?'ENTRY (OB)':'depth '+d}</text>`;
  });

  // I/O rail
  if(IORAIL){
    s += `<text x=""16"" y=""20"" class=colh>PHYSICAL I/O</text>`;
    tagTables.forEach((t,i) => {
      const b = BY[t], n = (b.tags||[]).length;
      const y = 34 + i*46;
      s += `<g class=""nd io"" onclick=""go('${esc(t)}')"" transform=""translate(16,${y})"">
        <rect width=""${IORAIL-18}"" height=""38"" rx=""7""/>
        <rect width=""3.5"" height=""38"" rx=""2"" fill=""#f472b6""/>
        <text x=""11"" y=""15"" class=nl>${esc(t.length>17?t.slice(0,16)+'…':t)}</text>
        <text x=""11"" y=""28"" class=ns>${n} tags${(b.constants||[]).length?' · '+b.constants.length+' const':''}</text>
        <title>${esc(t)} — ${n} tags</title></g>`;
    });
  }

  // data edges first, so call edges sit on top
  dataEdges.forEach(([blk, db, kind]) => {
    const a = pos[blk], b = dbPos[db];
    if(!a || !b) return;
    const x1=a.x+a.w/2, y1=a.y+a.h, x2=b.x+b.w/2, y2=b.y;
    s += `<path class=""de ${kind}"" data-f=""${esc(blk)}"" data-t=""${esc(db)}""
      d=""M${x1} ${y1} C${x1} ${y1+40} ${x2} ${y2-40} ${x2} ${y2}""/>`;
  });

  // call edges
  edges.forEach(([f,t]) => {
    const a=pos[f], b=pos[t];
    if(!a||!b) return;
    const x1=a.x+a.w, y1=a.y+a.h/2, x2=b.x-6, y2=b.y+b.h/2, mx=(x1+x2)/2;
    s += `<path class=ce data-f=""${esc(f)}"" data-t=""${esc(t)}""
      d=""M${x1} ${y1} C${mx} ${y1} ${mx} ${y2} ${x2} ${y2}"" marker-end=""url(#smarw)""/>`;
  });

  // block nodes, each carrying its own facts
  Object.entries(pos).forEach(([n,p]) => {
    const b = BY[n] || {};
    const nets = (b.networks||[]).length;
    const inst = (XREF.instances[n]||[]).length;
    const fid  = b.fidelity || 'native';
    const col  = TYPE_COLOR[b.type] || '#94a3b8';
    const bad  = fid!=='native' && fid!=='derived';
    // array weight: how much state this block carries
    let arrEl = 0;
    const wm = ms => (ms||[]).forEach(m => { if(m.array?.elements) arrEl += m.array.elements; wm(m.members); });
    (b.interface||[]).forEach(sec => wm(sec.members));

    const facts = [b.raw_language||'', nets?nets+'n':'', inst>1?'×'+inst:'',
                   arrEl>50?arrEl+'el':''].filter(Boolean).join(' · ');

    s += `<g class=""nd${bad?' warn':''}"" data-n=""${esc(n)}"" onclick=""go('${esc(n)}')""
        transform=""translate(${p.x},${p.y})"">
      <rect width=""${p.w}"" height=""${p.h}"" rx=""6""/>
      <rect width=""3.5"" height=""${p.h}"" rx=""2"" fill=""${col}""/>
      <text x=""11"" y=""13"" class=nl>${esc(n.length>22?n.slice(0,21)+'…':n)}</text>
      <text x=""11"" y=""24"" class=ns>${esc(facts)}</text>
      ${inst>1?`<circle cx=""${p.w-9}"" cy=""9"" r=""6"" fill=""var(--warn)""/>
        <text x=""${p.w-9}"" y=""12"" text-anchor=middle style=""font:8px system-ui;fill:#111"">${inst}</text>`:''}
      <title>${esc(n)}
${b.type} · ${b.raw_language||''} · ${nets} network(s) · ${fid}${inst>1?'\n'+inst+' instances':''}${
        arrEl?'\n'+arrEl+' array elements':''}${b.title?'\n'+esc(b.title):''}</title></g>`;
  });

  // data bus
  if(SM.data && dbs.length){
    s += `<text x=""16"" y=""${busY+12}"" class=colh>SHARED DATA (global DBs)</text>`;
    Object.entries(dbPos).forEach(([n,p]) => {
      const b = BY[n] || {};
      let el = 0;
      const wm = ms => (ms||[]).forEach(m => { if(m.array?.elements) el += m.array.elements; wm(m.members); });
      (b.interface||[]).forEach(sec => wm(sec.members));
      const writers = new Set((XREF.writers[n]||[]).map(x=>x.block)).size;
      s += `<g class=""nd db"" data-n=""${esc(n)}"" onclick=""go('${esc(n)}')""
          transform=""translate(${p.x},${p.y})"">
        <rect width=""${p.w}"" height=""${p.h}"" rx=""6""/>
        <rect width=""3.5"" height=""${p.h}"" rx=""2"" fill=""#ffb020""/>
        <text x=""11"" y=""13"" class=nl>${esc(n.length>21?n.slice(0,20)+'…':n)}</text>
        <text x=""11"" y=""24"" class=ns>${el?el+' el':''}${writers>1?' · '+writers+' writers':''}</text>
        <title>${esc(n)}${el?'\n'+el+' elements':''}${writers?'\n'+writers+' writing block(s)':''}</title></g>`;
    });
  }

  const ctl = (k,label) =>
    `<label class=smc><input type=checkbox ${SM[k]?'checked':''}
      onchange=""smSet('${k}',this.checked)"">${label}</label>`;

  return `<h2>System map</h2>
    <div class=sub>The whole program on one canvas — execution left to right, folders as
    clusters, shared data along the bottom, physical I/O on the left.</div>
    <div class=diag>
      <div class=diagbar>
        <span class=lgs>
          <span class=lg><i style=""background:#3ddc97""></i>OB</span>
          <span class=lg><i style=""background:#4da3ff""></i>FB</span>
          <span class=lg><i style=""background:#a78bfa""></i>FC</span>
          <span class=lg><i style=""background:#ffb020""></i>Global DB</span>
          <span class=lg><i style=""background:#f472b6""></i>Tag table</span>
          <span class=lg><i style=""background:var(--accent)""></i>calls</span>
          <span class=lg><i style=""background:#ffb020;opacity:.6""></i>writes DB</span>
          <span class=lg><i style=""background:#22d3ee;opacity:.5""></i>reads DB</span>
        </span>
      </div>
      <div class=diagbar style=""border-top:0"">
        ${ctl('data','shared data')} ${ctl('io','I/O rail')}
        <label class=smc>min networks
          <input type=number min=0 max=20 value=""${SM.minNet}"" style=""width:46px""
            onchange=""smSet('minNet',+this.value)""></label>
        <span class=hint>${shown.length} blocks · ${edges.length} calls · ${dataEdges.length} data links
          · hover to isolate · click to open</span>
        <button onclick=""zoomFit('sm')"">Fit</button>
      </div>
      <div class=diagwrap id=""wrap-sm"" style=""height:640px"">
        <svg id=""svg-sm"" viewBox=""0 0 ${CANVW} ${CANVH}"" width=""${CANVW}"" height=""${CANVH}"">
          <defs><marker id=""smarw"" viewBox=""0 0 8 8"" refX=""7"" refY=""4"" markerWidth=""6.5""
            markerHeight=""6.5"" orient=""auto""><path d=""M0 0 L8 4 L0 8 z"" class=arw/></marker></defs>
          <g class=zoomer>${s}</g>
        </svg>
      </div>
    </div>`;
}
";
    }
}
