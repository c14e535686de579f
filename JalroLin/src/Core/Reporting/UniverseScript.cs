/*
 * Carries, as a C# constant, a JavaScript function that returns the whole-project view as HTML
 * with an inline SVG. Code blocks that meet the minimum network count, plus every OB, stand in one
 * column per block type. When toggled on, global DBs wrap into rows below them, and types used by
 * two or more blocks wrap into a band below that, capped at 24 and ordered by user count. Tag
 * tables sit on a left rail when the I/O toggle is on. The SVG holds all edges before all nodes,
 * so nodes cover edge ends. Toggles live in U, and uSet stores a change and calls render.
 */
namespace JalroLin.Core.Reporting
{
    /// <summary>
    /// One canvas for the whole project: every code block, every block it calls, every global
    /// DB it touches, every UDT it uses, and the physical I/O — all drawn as connections.
    /// Overlays are toggles. Click any block to open it.
    /// </summary>
    internal static class UniverseScript
    {
        /// <summary>
        /// Doubled quotes in this verbatim string reach the script as single quotes. An empty code
        /// list returns the Nothing to draw notice before any layout. Each column sorts by block
        /// number with numeric collation, so 9 precedes 10, and row i sits at 22+20+i·67. With the
        /// I/O rail, the first column starts at 22+150+40 = 212. DB rows hold floor(W/188) boxes,
        /// where W is at least 600, so 600 gives 3. Type users are counted over all blocks, yet
        /// type edges reach only blocks on the canvas. A block that writes and reads a DB draws
        /// only the write edge.
        /// </summary>
        public const string Js = @"
let U = { calls:true, data:true, types:true, io:true, labels:true, minNet:0 };
function uSet(k,v){ U[k]=v; render(); }

function universeView(){
  const code = D.manifest.filter(m => ['OB','FB','FC'].includes(m.type))
                         .filter(m => ((BY[m.name]||{}).networks||[]).length >= U.minNet || m.type==='OB');
  if(!code.length) return '<div class=empty>Nothing to draw.</div>';
  const shown = new Set(code.map(m=>m.name));
  const unreach = new Set(D.unreachable);

  const dbs = D.manifest.filter(m=>m.type==='GlobalDB').map(m=>m.name);
  const tagTables = D.blocks.filter(b=>(b.tags||[]).length||(b.constants||[]).length).map(b=>b.name);

  // ── layout constants ─────────────────────────────────────────────────────
  const NW=194, NH=56, VGAP=11, HDR=20, COLGAP=74, PAD=22;
  const IOW = (U.io && tagTables.length) ? 150 : 0;
  const IOGAP = IOW ? 40 : 0;

  // architecture layer per block
  const layer = n => {
    const t=(BY[n]||{}).type;
    if(t==='OB') return 0;
    if(t==='FB') return 1;
    if(t==='FC') return 2;
    return 3;
  };
  const LNAME=['Entry','FB','FC','System'];

  const cols={};
  code.forEach(m=>{ const L=layer(m.name); (cols[L]=cols[L]||[]).push(m.name); });
  Object.values(cols).forEach(a=>a.sort((x,y)=>((BY[x].number||'')+'').localeCompare((BY[y].number||'')+'',undefined,{numeric:true})));
  const layers=Object.keys(cols).map(Number).sort((a,b)=>a-b);

  const pos={}, colX={};
  let x = PAD+IOW+IOGAP;
  layers.forEach(L=>{ colX[L]=x;
    cols[L].forEach((n,i)=>pos[n]={x, y:PAD+HDR+i*(NH+VGAP), w:NW, h:NH});
    x += NW+COLGAP;
  });
  const blocksRight = x;
  const maxRows = Math.max(...layers.map(L=>cols[L].length));
  const blocksBottom = PAD+HDR+maxRows*(NH+VGAP);

  // ── global DB bus (below blocks) ─────────────────────────────────────────
  const dbPos={};
  let busY = blocksBottom + 48;
  const DBW=176, DBH=34, DBG=12;
  const usableW = Math.max(blocksRight - PAD - 16, 600);
  const perRow = Math.max(1, Math.floor(usableW/(DBW+DBG)));
  if(U.data) dbs.forEach((n,i)=>dbPos[n]={x:PAD+(i%perRow)*(DBW+DBG), y:busY+20+Math.floor(i/perRow)*(DBH+DBG), w:DBW, h:DBH});
  const busRows = U.data ? Math.ceil(dbs.length/perRow) : 0;
  const busBottom = U.data && dbs.length ? busY+20+busRows*(DBH+DBG) : blocksBottom;

  // ── UDT band (below bus) — only shared types (used by >=2 blocks) ────────
  const typeUsers={};
  if(U.types){
    D.blocks.forEach(b=>(b.uses_types||[]).forEach(t=>{ (typeUsers[t]=typeUsers[t]||new Set()).add(b.name); }));
  }
  const sharedTypes = U.types
    ? Object.entries(typeUsers).filter(([t,s])=>s.size>=2 && BY[t]).sort((a,b)=>b[1].size-a[1].size).slice(0,24).map(x=>x[0])
    : [];
  const tPos={};
  let bandY = busBottom + 44;
  const TW=150, TH=26, TG=10;
  const perRowT = Math.max(1, Math.floor(usableW/(TW+TG)));
  sharedTypes.forEach((n,i)=>tPos[n]={x:PAD+(i%perRowT)*(TW+TG), y:bandY+18+Math.floor(i/perRowT)*(TH+TG), w:TW, h:TH});
  const bandRows = sharedTypes.length ? Math.ceil(sharedTypes.length/perRowT) : 0;
  const CANVW = Math.max(blocksRight, PAD+perRow*(DBW+DBG), PAD+perRowT*(TW+TG)) + PAD;
  const CANVH = (sharedTypes.length ? bandY+18+bandRows*(TH+TG) : busBottom) + PAD;

  // ── edges ────────────────────────────────────────────────────────────────
  let e = '';
  // call edges
  if(U.calls) D.blocks.forEach(b=>{
    if(!pos[b.name]) return;
    (b.calls||[]).forEach(c=>{
      const a=pos[b.name], t=pos[c.target]; if(!t) return;
      const x1=a.x+a.w, y1=a.y+a.h/2, x2=t.x, y2=t.y+t.h/2, mx=(x1+x2)/2;
      e += `<path class=ce data-f=""${esc(b.name)}"" data-t=""${esc(c.target)}""
             d=""M${x1} ${y1} C${mx} ${y1} ${mx} ${y2} ${x2} ${y2}"" marker-end=""url(#uarw)""/>`;
      if(U.labels && c.instance){
        const lx=(x1+x2)/2, ly=(y1+y2)/2, lb=c.instance.length>16?c.instance.slice(0,15)+'…':c.instance;
        e += `<g class=elbl data-f=""${esc(b.name)}""><rect x=""${lx-lb.length*3-3}"" y=""${ly-7}"" width=""${lb.length*6+6}"" height=""13"" rx=""3""/>
              <text x=""${lx}"" y=""${ly+2.5}"" text-anchor=middle>${esc(lb)}</text></g>`;
      }
    });
  });
  // data edges block -> global DB
  if(U.data){
    const dbSet=new Set(dbs);
    D.blocks.forEach(b=>{
      if(!pos[b.name]) return;
      const w=new Set(), r=new Set();
      (b.networks||[]).forEach(n=>{
        (n.writes||[]).forEach(s=>{const g=s.split(/[.\[]/)[0]; if(dbSet.has(g))w.add(g);});
        (n.reads ||[]).forEach(s=>{const g=s.split(/[.\[]/)[0]; if(dbSet.has(g))r.add(g);});
      });
      w.forEach(g=>{const a=pos[b.name],d=dbPos[g]; if(!d)return;
        e+=`<path class=""de w"" data-f=""${esc(b.name)}"" data-t=""${esc(g)}"" d=""M${a.x+a.w/2} ${a.y+a.h} C${a.x+a.w/2} ${a.y+a.h+30} ${d.x+d.w/2} ${d.y-30} ${d.x+d.w/2} ${d.y}""/>`;});
      r.forEach(g=>{ if(w.has(g))return; const a=pos[b.name],d=dbPos[g]; if(!d)return;
        e+=`<path class=""de r"" data-f=""${esc(b.name)}"" data-t=""${esc(g)}"" d=""M${a.x+a.w/2} ${a.y+a.h} C${a.x+a.w/2} ${a.y+a.h+30} ${d.x+d.w/2} ${d.y-30} ${d.x+d.w/2} ${d.y}""/>`;});
    });
  }
  // type edges block -> UDT
  if(U.types) sharedTypes.forEach(t=>{
    (typeUsers[t]||new Set()).forEach(bn=>{
      const a=pos[bn], d=tPos[t]; if(!a||!d) return;
      e+=`<path class=te data-f=""${esc(bn)}"" data-t=""${esc(t)}"" d=""M${a.x+a.w/2} ${a.y+a.h} C${a.x+a.w/2} ${d.y-40} ${d.x+d.w/2} ${d.y-40} ${d.x+d.w/2} ${d.y}""/>`;
    });
  });

  // ── nodes ────────────────────────────────────────────────────────────────
  let s='';
  // IO rail
  if(IOW){
    s+=`<text x=""${PAD}"" y=""${PAD+10}"" class=colh>I/O</text>`;
    tagTables.forEach((t,i)=>{ const b=BY[t], n=(b.tags||[]).length, y=PAD+HDR+i*46;
      s+=`<g class=""nd ionode"" data-n=""${esc(t)}"" onclick=""go('${esc(t)}')"" transform=""translate(${PAD},${y})"">
        <rect width=""${IOW-16}"" height=""38"" rx=""7""/><rect width=""4"" height=""38"" rx=""2"" fill=""#f472b6""/>
        <text x=""11"" y=""15"" class=cmt2>${esc(t.length>16?t.slice(0,15)+'…':t)}</text>
        <text x=""11"" y=""29"" class=cmt3>${n} tags${(b.constants||[]).length?' · '+b.constants.length+' const':''}</text>
        <title>${esc(t)}</title></g>`;
    });
  }
  // layer bands + block nodes
  layers.forEach(L=>{
    s+=`<rect x=""${colX[L]-9}"" y=""${PAD-3}"" width=""${NW+18}"" height=""${blocksBottom-PAD+6}"" rx=""9"" fill=""var(--panel2)"" fill-opacity=""0.3""/>`;
    s+=`<text x=""${colX[L]+NW/2}"" y=""${PAD+11}"" text-anchor=middle class=colh>${LNAME[L]} (${cols[L].length})</text>`;
  });
  code.forEach(m=>{ const p=pos[m.name]; if(!p) return;
    const b=BY[m.name], nets=(b.networks||[]).length, calls=(b.calls||[]).length, dead=unreach.has(m.name);
    const col=TYPE_COLOR[m.type]||'#94a3b8';
    const inst=(XREF.instances[m.name]||[]).length;
    s+=`<g class=""nd cmnode${dead?' miss':''}"" data-n=""${esc(m.name)}"" onclick=""go('${esc(m.name)}')"" transform=""translate(${p.x},${p.y})"">
      <rect width=""${p.w}"" height=""${p.h}"" rx=""7""${dead?' stroke-dasharray=\""5 3\""':''}/><rect width=""4"" height=""${p.h}"" rx=""2"" fill=""${col}""/>
      <text x=""12"" y=""15"" class=cmt1>${m.type} ${esc(m.number||'')}</text>
      <text x=""12"" y=""30"" class=cmt2>${esc(m.name.length>23?m.name.slice(0,22)+'…':m.name)}</text>
      <text x=""12"" y=""44"" class=cmt3>${esc(m.lang||'')} · ${nets}n · c${calls}${dead?' · UNREACH':''}</text>
      ${inst>1?`<circle cx=""${p.w-9}"" cy=""9"" r=""7"" fill=""var(--warn)""/><text x=""${p.w-9}"" y=""12.5"" text-anchor=middle style=""font:8px system-ui;fill:#111"">${inst}</text>`:''}
      <title>${esc(m.name)}
${m.type} ${esc(m.number||'')} · ${esc(m.lang||'')} · ${nets} net · calls ${calls}${inst>1?'\n'+inst+' instances':''}${dead?'\nUNREACHABLE':''}</title></g>`;
  });
  // DB bus
  if(U.data && dbs.length){
    s+=`<text x=""${PAD}"" y=""${busY+11}"" class=colh>SHARED DATA (global DBs)</text>`;
    Object.entries(dbPos).forEach(([n,p])=>{ const wr=new Set((XREF.writers[n]||[]).map(w=>w.block)).size;
      s+=`<g class=""nd dbnode"" data-n=""${esc(n)}"" onclick=""go('${esc(n)}')"" transform=""translate(${p.x},${p.y})"">
        <rect width=""${p.w}"" height=""${p.h}"" rx=""7""/><rect width=""4"" height=""${p.h}"" rx=""2"" fill=""#ffb020""/>
        <text x=""11"" y=""14"" class=cmt2>${esc(n.length>20?n.slice(0,19)+'…':n)}</text>
        <text x=""11"" y=""28"" class=cmt3>${wr>1?wr+' writers':'db'}</text><title>${esc(n)}</title></g>`;
    });
  }
  // UDT band
  if(sharedTypes.length){
    s+=`<text x=""${PAD}"" y=""${bandY+11}"" class=colh>SHARED TYPES (used by ≥2 blocks)</text>`;
    sharedTypes.forEach(n=>{ const p=tPos[n], u=(typeUsers[n]||new Set()).size;
      s+=`<g class=""nd udtnode"" data-n=""${esc(n)}"" onclick=""go('${esc(n)}')"" transform=""translate(${p.x},${p.y})"">
        <rect width=""${p.w}"" height=""${p.h}"" rx=""6""/><rect width=""4"" height=""${p.h}"" rx=""2"" fill=""#22d3ee""/>
        <text x=""10"" y=""12"" class=cmt2 style=""font-size:11px"">${esc(n.length>18?n.slice(0,17)+'…':n)}</text>
        <text x=""10"" y=""22"" class=cmt3>${u} users</text><title>${esc(n)} — ${u} blocks</title></g>`;
    });
  }

  const cb=(k,l)=>`<label class=smc><input type=checkbox ${U[k]?'checked':''} onchange=""uSet('${k}',this.checked)"">${l}</label>`;
  return `<h2>Everything</h2>
    <div class=sub>The whole project on one canvas — call graph, layers, data flow, I/O and types.
    Toggle overlays; hover any block to isolate everything it touches; click to open.</div>
    <div class=diag>
      <div class=diagbar>
        <span class=lgs>
          <span class=lg><i style=""background:${TYPE_COLOR.OB}""></i>OB</span>
          <span class=lg><i style=""background:${TYPE_COLOR.FB}""></i>FB</span>
          <span class=lg><i style=""background:${TYPE_COLOR.FC}""></i>FC</span>
          <span class=lg><i style=""background:#ffb020""></i>DB</span>
          <span class=lg><i style=""background:#22d3ee""></i>UDT</span>
          <span class=lg><i style=""background:#f472b6""></i>I/O</span>
          <span class=lg><i style=""background:var(--accent)""></i>calls</span>
          <span class=lg><i style=""background:#ffb020;opacity:.6""></i>writes</span>
          <span class=lg><i style=""background:#22d3ee;opacity:.5""></i>reads</span>
        </span>
      </div>
      <div class=diagbar style=""border-top:0"">
        ${cb('calls','calls')} ${cb('data','data')} ${cb('types','types')} ${cb('io','I/O')} ${cb('labels','labels')}
        <label class=smc>min net <input type=number min=0 max=20 value=""${U.minNet}"" style=""width:44px"" onchange=""uSet('minNet',+this.value)""></label>
        <span class=hint>${code.length} blocks · ${dbs.length} DBs · ${sharedTypes.length} shared types · hover to isolate</span>
        <button onclick=""zoomFit('uni')"">Fit</button>
      </div>
      <div class=diagwrap id=""wrap-uni"" style=""height:660px"">
        <svg id=""svg-uni"" viewBox=""0 0 ${CANVW} ${CANVH}"" width=""${CANVW}"" height=""${CANVH}"">
          <defs><marker id=""uarw"" viewBox=""0 0 8 8"" refX=""7"" refY=""4"" markerWidth=""6"" markerHeight=""6"" orient=""auto""><path d=""M0 0 L8 4 L0 8 z"" class=arw/></marker></defs>
          <g class=zoomer>${e}${s}</g>
        </svg>
      </div>
    </div>`;
}
";
    }
}
