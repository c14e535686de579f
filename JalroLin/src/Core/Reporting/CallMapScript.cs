/*
 * Holds the JavaScript source that draws the block call map as inline SVG, reading the globals D
 * and BY. diagCallMap keeps only OB, FB and FC manifest entries and collects each call whose
 * target is found in BY. It then groups the blocks into columns by cmLayer and sorts each column
 * by block number, so a block's column and row set its fixed position. Edges are drawn before
 * nodes so the boxes cover the curve ends, and the result is wrapped with a legend, a hint line
 * and a Fit button that calls zoomFit('cm').
 */
using System;

namespace JalroLin.Core.Reporting
{
    /// <summary>
    /// Call map drawn in architecture layer columns (OB → FB → FC → other),
    /// with every call edge that has an instance DB labelled with it.
    /// The map lays out its own columns rather than using DiagramScript's layout engine.
    /// </summary>
    internal static class CallMapScript
    {
        /// <summary>
        /// Column x starts at PAD and grows by NW+COLGAP per occupied layer, so two columns sit at
        /// 24 and 298 with W = 596. Row i sits at y = PAD+HDR+i*(NH+VGAP), so row 2 is at 186. H is
        /// sized from the tallest column, so three rows give 280. Numbers compare with numeric
        /// localeCompare, putting "9" before "10", and a missing number sorts as an empty string.
        /// Each edge is a cubic curve from the source's right middle to the target's left middle,
        /// with both control points at the horizontal midpoint. Instance names longer than 18
        /// characters are cut to 17 plus an ellipsis, and the label box is about 6.2 px wide per
        /// character. Blocks listed in D.unreachable get a dashed border and an UNREACHABLE note. A
        /// ⚠ appears when fidelity is set to anything other than native or derived.
        /// </summary>
        public const string Js = @"
// Architecture layer for a block, matching the Mermaid call map.
function cmLayer(name){
  const b = BY[name];
  const t = b ? b.type : null;
  if(t === 'OB') return 0;
  if(t === 'FB') return 1;
  if(t === 'FC') return 2;
  return 3;
}
const CM_LAYERS = ['Entry (OB)','Function blocks','Functions','System'];

function diagCallMap(){
  const code = D.manifest.filter(m => ['OB','FB','FC'].includes(m.type));
  if(!code.length) return '<div class=empty>No callable blocks.</div>';

  const unreach = new Set(D.unreachable);
  const edges = [];
  D.blocks.forEach(b => (b.calls||[]).forEach(c => {
    if(BY[c.target]) edges.push({f:b.name, t:c.target, inst:c.instance});
  }));

  // bucket into layer columns
  const cols = {};
  code.forEach(m => { const L = cmLayer(m.name); (cols[L] = cols[L] || []).push(m.name); });
  Object.values(cols).forEach(a => a.sort((x,y)=>{
    const nx=(BY[x].number||''), ny=(BY[y].number||'');
    return nx.localeCompare(ny, undefined, {numeric:true});
  }));

  const NW=196, NH=58, VGAP=12, HDR=22, COLGAP=78, PAD=24;
  const layers = Object.keys(cols).map(Number).sort((a,b)=>a-b);
  const pos = {};
  let x = PAD;
  const colX = {};
  layers.forEach(L => {
    colX[L] = x;
    cols[L].forEach((n,i) => pos[n] = {x, y: PAD+HDR + i*(NH+VGAP), w:NW, h:NH});
    x += NW + COLGAP;
  });
  const W = x + PAD;
  const maxRows = Math.max(...layers.map(L => cols[L].length));
  const H = PAD + HDR + maxRows*(NH+VGAP) + PAD;

  let s = '';
  // faint layer bands + headers
  layers.forEach(L => {
    s += `<rect x=""${colX[L]-10}"" y=""${PAD-4}"" width=""${NW+20}"" height=""${H-PAD*2+10}""
           rx=""10"" fill=""var(--panel2)"" fill-opacity=""0.35""/>`;
    s += `<text x=""${colX[L]+NW/2}"" y=""${PAD+12}"" text-anchor=middle class=colh>${
           esc(CM_LAYERS[L]||'?')} (${cols[L].length})</text>`;
  });

  // edges first (so nodes sit on top); labelled with instance name
  edges.forEach(e => {
    const a=pos[e.f], b=pos[e.t]; if(!a||!b) return;
    const x1=a.x+a.w, y1=a.y+a.h/2, x2=b.x, y2=b.y+b.h/2, mx=(x1+x2)/2;
    // if same or backward column, bow the curve out so it stays readable
    s += `<path class=ce data-f=""${esc(e.f)}"" data-t=""${esc(e.t)}""
           d=""M${x1} ${y1} C${mx} ${y1} ${mx} ${y2} ${x2} ${y2}"" marker-end=""url(#cmarw)""/>`;
    if(e.inst){
      const lx=(x1+x2)/2, ly=(y1+y2)/2;
      const lbl = e.inst.length>18 ? e.inst.slice(0,17)+'…' : e.inst;
      s += `<g class=elbl><rect x=""${lx-lbl.length*3.1-3}"" y=""${ly-7}"" width=""${lbl.length*6.2+6}""
             height=""13"" rx=""3""/><text x=""${lx}"" y=""${ly+2.5}"" text-anchor=middle>${esc(lbl)}</text></g>`;
    }
  });

  // nodes — rich metadata
  code.forEach(m => {
    const p = pos[m.name]; if(!p) return;
    const b = BY[m.name];
    const nets = (b.networks||[]).length;
    const calls = (b.calls||[]).length;
    const dead = unreach.has(m.name);
    const col = TYPE_COLOR[m.type] || '#94a3b8';
    const badFid = b.fidelity && b.fidelity!=='native' && b.fidelity!=='derived';
    s += `<g class=""nd cmnode${dead?' miss':''}"" data-n=""${esc(m.name)}"" onclick=""go(this.dataset.n)""
        transform=""translate(${p.x},${p.y})"">
      <rect width=""${p.w}"" height=""${p.h}"" rx=""7""${dead?' stroke-dasharray=\""5 3\""':''}/>
      <rect width=""4"" height=""${p.h}"" rx=""2"" fill=""${col}""/>
      <text x=""12"" y=""15"" class=cmt1>${m.type} ${esc(m.number||'')}</text>
      <text x=""12"" y=""30"" class=cmt2>${esc(m.name.length>24?m.name.slice(0,23)+'…':m.name)}</text>
      <text x=""12"" y=""44"" class=cmt3>${esc(m.lang||'')} · ${nets} net · calls ${calls}${
        badFid?' · ⚠':''}${dead?' · UNREACHABLE':''}</text>
      <title>${esc(m.name)}
${m.type} ${esc(m.number||'')} · ${esc(m.lang||'')} · ${nets} networks · calls ${calls}${
        dead?'\nUNREACHABLE from any OB':''}${b.title?'\n'+esc(b.title):''}</title></g>`;
  });

  const legend = [['OB',TYPE_COLOR.OB],['FB',TYPE_COLOR.FB],['FC',TYPE_COLOR.FC]]
    .map(([k,c])=>`<span class=lg><i style=""background:${c}""></i>${k}</span>`).join('')
    + '<span class=lg><i style=""background:transparent;border:1px dashed var(--bad)""></i>unreachable</span>';

  return `<div class=diag>
    <div class=diagbar><span class=lgs>${legend}</span>
      <span class=hint>${code.length} blocks · ${edges.length} calls · layer columns · edge labels = instance DB
        · scroll=zoom drag=pan · click to open</span>
      <button onclick=""zoomFit('cm')"">Fit</button></div>
    <div class=diagwrap id=""wrap-cm"" style=""height:640px"">
      <svg id=""svg-cm"" viewBox=""0 0 ${W} ${H}"" width=""${W}"" height=""${H}"">
        <defs><marker id=""cmarw"" viewBox=""0 0 8 8"" refX=""7"" refY=""4"" markerWidth=""6.5""
          markerHeight=""6.5"" orient=""auto""><path d=""M0 0 L8 4 L0 8 z"" class=arw/></marker></defs>
        <g class=zoomer>${s}</g>
      </svg></div></div>`;
}
";
    }
}
