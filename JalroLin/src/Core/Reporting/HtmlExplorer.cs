/*
 * Generate copies the manifest, each block body the index returns, the project record, the
 * unreachable list and any staleness warning into one JSON object. It escapes each '<' and splices
 * the JSON and the diagram script into Template, then writes a single UTF-8 file. In the browser
 * the page parses the JSON into D, keys blocks by name in BY, then runs buildXref, buildLinkRe,
 * initFilters, renderList and render in that order. render rebuilds #view from the tab variable,
 * then wires diagrams, rebinds the tag inputs and reapplies the search highlight. Views share the
 * globals tab, sel, diag, trackQ, SM and U, plus the XREF and CONSTS indexes built once at load.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;

namespace JalroLin.Core.Reporting
{
    /// <summary>
    /// Self-contained interactive view over a scanned project.
    ///
    /// The whole index is embedded as one JSON blob and the UI is static HTML/CSS/JS, so the
    /// file opens with no server and no build step.
    ///
    /// Fidelity is shown rather than hidden: a block that only projected, or a statement that
    /// could not be represented, is marked as such instead of being presented as complete.
    /// </summary>
    public static class HtmlExplorer
    {
        /// <summary>
        /// The JSON sits in a script of type application/json, which the browser does not run; the
        /// page reads its textContent and parses it. esc covers &amp;, &lt;, &gt; and the double
        /// quote for HTML text and attributes. jsa first makes a JSON string literal and then
        /// escapes it, so a name like A"B becomes &amp;quot;A\&amp;quot;B&amp;quot; inside an
        /// onclick and arrives back as A"B. buildXref, buildLinkRe, universeView and the other
        /// views exist only once the diagrams placeholder is filled. The startup line at the end of
        /// the script calls them after every const they touch, such as CONSTS, has been declared.
        /// </summary>
        private const string Template = @"<!doctype html>
<html lang=""en"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width,initial-scale=1"">
<title>TIA Project Explorer</title>
<style>
:root{
  --bg:#0e1116; --panel:#151a21; --panel2:#1c222b; --line:#282f39;
  --fg:#e8ecf2; --dim:#94a0b0; --accent:#4da3ff; --warn:#ffb020; --bad:#ff5c5c; --ok:#3ddc97;
  --mono:ui-monospace,'Cascadia Code',Consolas,monospace;
}
@media (prefers-color-scheme:light){
  :root{--bg:#f5f7fa;--panel:#fff;--panel2:#eef1f6;--line:#d9e0e8;
        --fg:#161b22;--dim:#5b6675;--accent:#0b66d0;}
}
*{box-sizing:border-box}
body{margin:0;background:var(--bg);color:var(--fg);
     font:14px/1.55 system-ui,-apple-system,'Segoe UI',sans-serif;height:100vh;overflow:hidden}
header{display:flex;align-items:center;gap:16px;padding:9px 16px;
       background:var(--panel);border-bottom:1px solid var(--line)}
header h1{font-size:15px;margin:0;font-weight:650;letter-spacing:-.01em}
header .meta{color:var(--dim);font-size:12px}
nav{display:flex;gap:3px;margin-left:auto}
nav button{background:transparent;border:0;color:var(--dim);padding:6px 13px;
           border-radius:7px;cursor:pointer;font-size:13px;font-weight:500}
nav button:hover{color:var(--fg);background:var(--panel2)}
nav button.on{background:var(--accent);color:#fff}
main{display:flex;height:calc(100vh - 47px)}
#side{width:320px;min-width:320px;border-right:1px solid var(--line);
      background:var(--panel);display:flex;flex-direction:column}
#side input,#side select{width:100%;padding:7px 9px;margin-bottom:6px;background:var(--panel2);
      border:1px solid var(--line);border-radius:7px;color:var(--fg);font-size:13px}
#filters{padding:10px;border-bottom:1px solid var(--line)}
#filters .row{display:flex;gap:6px}
#list{overflow:auto;flex:1}
.item{padding:7px 12px;border-bottom:1px solid var(--line);cursor:pointer;
      border-left:3px solid transparent}
.item:hover{background:var(--panel2)}
.item.on{background:var(--accent);color:#fff}
.item .n{font-weight:600;font-size:13px}
.item .s{font-size:11px;color:var(--dim);display:flex;gap:6px;margin-top:1px}
.item.on .s{color:#dbeafe}
#view{flex:1;overflow:auto;padding:20px 26px}
h2{margin:0 0 4px;font-size:21px;letter-spacing:-.015em}
h3{margin:24px 0 9px;font-size:15px;border-bottom:1px solid var(--line);padding-bottom:6px}
h4{margin:16px 0 6px;font-size:12px;color:var(--dim);font-weight:650;
   text-transform:uppercase;letter-spacing:.5px}
.sub{color:var(--dim);font-size:12px;font-family:var(--mono);margin-bottom:14px}
.tag{display:inline-block;padding:1.5px 8px;border-radius:11px;font-size:11px;
     background:var(--panel2);color:var(--dim);margin-right:5px;font-weight:500}
.tag.native{background:#16382a;color:var(--ok)}
.tag.derived{background:#3a3316;color:var(--warn)}
.tag.projection_partial,.tag.opaque{background:#3a2016;color:#ff9a6c}
.tag.unrepresentable,.tag.absent{background:#3a1a1a;color:var(--bad)}
.callout{border-left:3px solid var(--warn);background:var(--panel);padding:9px 13px;
         border-radius:0 7px 7px 0;margin:12px 0;font-size:13px}
.callout.bad{border-color:var(--bad)}
pre{background:var(--panel);border:1px solid var(--line);border-radius:7px;
    padding:11px 13px;overflow:auto;font-family:var(--mono);font-size:12.5px;line-height:1.5}
.kw{color:#c792ea}.cm{color:#647084;font-style:italic}.str{color:#c3e88d}.sym{color:#82aaff}
table{border-collapse:collapse;width:100%;font-size:12.5px;margin:6px 0}
th,td{text-align:left;padding:5px 9px;border-bottom:1px solid var(--line);vertical-align:top}
th{color:var(--dim);font-weight:600}
td.mono,code{font-family:var(--mono);font-size:12px}
a{color:var(--accent);cursor:pointer;text-decoration:none}
a:hover{text-decoration:underline}
.net{border:1px solid var(--line);border-radius:9px;margin:12px 0;overflow:hidden}
.net>.h{background:var(--panel);padding:7px 12px;font-size:13px;font-weight:600;
        display:flex;gap:8px;align-items:center}
.net>.b{padding:10px 12px}
.net pre{margin:0}
.edges{display:flex;gap:22px;flex-wrap:wrap;margin-top:9px;font-size:12px}
.edges b{color:var(--dim);font-weight:650}
.grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(150px,1fr));gap:11px;margin:12px 0}
.card{background:var(--panel);border:1px solid var(--line);border-radius:9px;padding:13px}
.card .v{font-size:25px;font-weight:700;letter-spacing:-.02em}
.card .l{font-size:11px;color:var(--dim);text-transform:uppercase;letter-spacing:.5px}
.empty{color:var(--dim);font-style:italic;padding:10px 0}

/* ── diagrams ─────────────────────────────────────────────────────────── */
.diag{border:1px solid var(--line);border-radius:10px;overflow:hidden;background:var(--panel);margin:10px 0}
.diagbar{display:flex;align-items:center;gap:14px;padding:7px 12px;
         border-bottom:1px solid var(--line);font-size:11.5px;flex-wrap:wrap}
.diagbar button{margin-left:auto;background:var(--panel2);border:1px solid var(--line);
                color:var(--fg);border-radius:6px;padding:3px 11px;cursor:pointer;font-size:11.5px}
.diagbar button:hover{border-color:var(--accent)}
.lgs{display:flex;gap:11px;flex-wrap:wrap}
.lg{display:flex;align-items:center;gap:5px;color:var(--dim)}
.lg i{width:9px;height:9px;border-radius:3px;display:inline-block}
.hint{color:var(--dim);opacity:.75}
.diagwrap{height:520px;overflow:hidden;cursor:grab;background:
  radial-gradient(circle at 1px 1px,var(--line) 1px,transparent 0) 0 0/22px 22px}
.diagwrap svg{width:100%;height:100%;display:block}
.nd rect:first-of-type{fill:var(--panel2);stroke:var(--line);stroke-width:1}
.nd{cursor:pointer;transition:opacity .12s}
.nd:hover rect:first-of-type{stroke:var(--accent);stroke-width:1.6}
.nd .nl{font:600 11.5px system-ui;fill:var(--fg)}
.nd .ns{font:9.5px system-ui;fill:var(--dim)}
.nd.miss rect:first-of-type{stroke:var(--bad);stroke-dasharray:4 3}
.ed{fill:none;stroke:var(--line);stroke-width:1.4;transition:opacity .12s,stroke .12s}
.ed.hot{stroke:var(--accent);stroke-width:2.2}
.arw{fill:var(--line)}
.cold{opacity:.13}
/* ── call map: rich multi-line nodes + instance edge labels ── */
.cmnode .cmt1{font:600 10px system-ui;fill:var(--dim)}
.cmnode .cmt2{font:600 12.5px system-ui;fill:var(--fg)}
.cmnode .cmt3{font:10px system-ui;fill:var(--dim)}
.cmnode.miss .cmt2{fill:var(--dim)}
.elbl rect{fill:var(--panel);stroke:var(--line);stroke-width:.7}
.elbl text{font:9px var(--mono);fill:var(--dim)}
.elbl{opacity:.85;transition:opacity .12s}
.cold.elbl{opacity:.08}
/* ── Everything view: type edges + UDT nodes ── */
.te{fill:none;stroke:#22d3ee;stroke-width:.9;stroke-opacity:.22;stroke-dasharray:2 3;transition:opacity .12s}
.te.hot{stroke-opacity:.95;stroke-width:1.8}
.udtnode rect:first-of-type{fill:var(--panel)}
.dbnode rect:first-of-type,.ionode rect:first-of-type{fill:var(--panel)}
.donut text{fill:var(--fg)}
.iobar{display:flex;height:11px;border-radius:6px;overflow:hidden;margin:5px 0 2px}
.iobar span{display:block}

/* ── atlas ────────────────────────────────────────────────────────────── */
.agrid{display:grid;grid-template-columns:repeat(3,minmax(0,1fr));gap:12px;margin-top:12px}
.apanel{background:var(--panel);border:1px solid var(--line);border-radius:10px;overflow:hidden;min-width:0}
.apanel .ah{padding:7px 12px;border-bottom:1px solid var(--line);font-size:11.5px;
            font-weight:650;color:var(--dim);text-transform:uppercase;letter-spacing:.5px}
.apanel .ab{padding:11px 12px;overflow:auto}
.apanel .ab>.diag{margin:0;border:0}
table.mini{font-size:12px}
table.mini td{padding:3px 6px;border-bottom:1px solid var(--line)}
@media (max-width:1250px){ .agrid{grid-template-columns:repeat(2,minmax(0,1fr))} }

/* ── in-view search ───────────────────────────────────────────────────── */
#hitbar{display:none;align-items:center;gap:5px;margin-top:2px;font-size:11.5px;color:var(--dim)}
#hitbar button{background:var(--panel2);border:1px solid var(--line);color:var(--fg);
               border-radius:5px;width:22px;height:20px;cursor:pointer;line-height:1;padding:0}
#hitbar button:hover{border-color:var(--accent)}
#hitbar .hh{opacity:.7}
mark.hit{background:#ffb02055;color:inherit;border-radius:2px;padding:0 1px}

/* ── system map ───────────────────────────────────────────────────────── */
.cl rect{fill:var(--panel2);fill-opacity:.45;stroke:var(--line);stroke-dasharray:3 3}
.cll{font:9.5px system-ui;fill:var(--dim);font-weight:650;letter-spacing:.3px}
.colh{font:10px system-ui;fill:var(--dim);font-weight:700;letter-spacing:1px;opacity:.75}
.nd.db rect:first-of-type,.nd.io rect:first-of-type{fill:var(--panel)}
.nd.warn rect:first-of-type{stroke:var(--warn)}
.ce{fill:none;stroke:var(--accent);stroke-width:1.3;stroke-opacity:.55;
    transition:opacity .12s,stroke-width .12s}
.ce.hot{stroke-opacity:1;stroke-width:2.4}
.de{fill:none;stroke-width:1.1;stroke-opacity:.32;transition:opacity .12s}
.de.w{stroke:#ffb020}
.de.r{stroke:#22d3ee;stroke-dasharray:3 3}
.de.hot{stroke-opacity:.95;stroke-width:2}
.smc{display:flex;align-items:center;gap:5px;color:var(--dim);font-size:11.5px;cursor:pointer}
.smc input[type=checkbox]{cursor:pointer;margin:0}
.smc input[type=number]{background:var(--panel2);border:1px solid var(--line);
    color:var(--fg);border-radius:5px;padding:2px 4px;font-size:11.5px}
mark.hit.on{background:var(--warn);color:#111;box-shadow:0 0 0 2px var(--warn)}

/* ── cross-reference links ────────────────────────────────────────────── */
a.xl{color:var(--accent);border-bottom:1px dotted currentColor}
a.xl:hover{text-decoration:none;background:var(--panel2)}
.xrefgrid{display:grid;grid-template-columns:repeat(auto-fit,minmax(190px,1fr));gap:12px;margin:8px 0}
.xrefgrid .xb{background:var(--panel);border:1px solid var(--line);border-radius:8px;padding:9px 11px}
.xrefgrid .xb h5{margin:0 0 6px;font-size:11px;color:var(--dim);text-transform:uppercase;
                 letter-spacing:.5px;font-weight:650}
.xrefgrid .xb div{font-size:12.5px;padding:1px 0}
</style>
</head>
<body>
<header>
  <h1>TIA Project Explorer</h1>
  <span class=""meta"" id=""hmeta""></span>
  <nav>
    <button data-t=""everything"" class=""on"">Everything</button>
    <button data-t=""system"">System map</button>
    <button data-t=""atlas"">Atlas</button>
    <button data-t=""overview"">Overview</button>
    <button data-t=""blocks"">Blocks</button>
    <button data-t=""diagrams"">Diagrams</button>
    <button data-t=""tags"">Tags</button>
    <button data-t=""io"">I/O</button>
  </nav>
</header>
<main>
  <aside id=""side"">
    <div id=""filters"">
      <input id=""q"" placeholder=""Search blocks, tags, comments, logic…"" autocomplete=""off"">
      <div id=""hitbar"">
        <span id=""hitcount"">0</span>
        <button onclick=""focusHit(HIT-1)"" title=""Previous match"">&#8249;</button>
        <button onclick=""focusHit(HIT+1)"" title=""Next match"">&#8250;</button>
        <span class=hh>in this view</span>
      </div>
      <div class=""row"">
        <select id=""fType""><option value="""">All types</option></select>
        <select id=""fLang""><option value="""">All languages</option></select>
      </div>
    </div>
    <div id=""list""></div>
  </aside>
  <section id=""view""></section>
</main>

<script type=""application/json"" id=""data"">/*__DATA__*/</script>
<script>
const D = JSON.parse(document.getElementById('data').textContent);
const BY = {}; D.blocks.forEach(b => BY[b.name] = b);
const $ = s => document.querySelector(s);
let tab = 'everything', sel = null, diag = 'callmap', trackQ = '';

const esc = s => (s==null?'':String(s)).replace(/[&<>""]/g, c =>
  ({'&':'&amp;','<':'&lt;','>':'&gt;','""':'&quot;'}[c]));
// Argument for an inline handler: a JS string literal, then escaped for the attribute.
const jsa = s => esc(JSON.stringify(s==null?'':String(s)));

// Highlighting is intentionally light-touch: comments, strings, keywords and #locals.
// Anything cleverer risks mangling reconstructed SCL, and wrong colour reads as wrong code.
function hl(code){
  let s = esc(code);
  s = s.replace(/(\/\/[^\n]*)/g,'<span class=cm>$1</span>');
  s = s.replace(/(&quot;[^&]*?&quot;)/g,'<span class=str>$1</span>');
  s = s.replace(/\b(IF|THEN|ELSE|ELSIF|END_IF|FOR|TO|DO|END_FOR|WHILE|END_WHILE|CASE|OF|END_CASE|RETURN|EXIT|AND|OR|NOT|XOR|TRUE|FALSE|BEGIN|END|VAR|REGION|END_REGION|CONTINUE|REPEAT|UNTIL|END_REPEAT)\b/g,
    '<span class=kw>$1</span>');
  s = s.replace(/(#[A-Za-z_][\w.\[\]]*)/g,'<span class=sym>$1</span>');
  return s;
}
const fidTag = f => `<span class=""tag ${esc(f)}"">${esc(f)}</span>`;

/*__DIAGRAMS__*/

// ── sidebar ────────────────────────────────────────────────────────────────
function initFilters(){
  [...new Set(D.manifest.map(m=>m.type))].sort().forEach(t=>$('#fType').add(new Option(t,t)));
  [...new Set(D.manifest.map(m=>m.lang).filter(Boolean))].sort().forEach(l=>$('#fLang').add(new Option(l,l)));
}
function matches(m,q){
  if(!q) return true;
  q=q.toLowerCase();
  if((m.name||'').toLowerCase().includes(q)) return true;
  if((m.title||'').toLowerCase().includes(q)) return true;
  const b=BY[m.name]; if(!b) return false;
  if((b.comment||'').toLowerCase().includes(q)) return true;
  return (b.networks||[]).some(n =>
    (n.scl||'').toLowerCase().includes(q) || (n.title||'').toLowerCase().includes(q));
}
function renderList(){
  const q=$('#q').value.trim(), t=$('#fType').value, l=$('#fLang').value;
  const rows=D.manifest.filter(m => (!t||m.type===t) && (!l||m.lang===l) && matches(m,q));
  $('#list').innerHTML = rows.length? rows.map(m=>`
    <div class=""item ${sel===m.name?'on':''}"" data-n=""${esc(m.name)}""
         style=""border-left-color:${TYPE_COLOR[m.type]||'transparent'}"">
      <div class=n>${esc(m.name)}</div>
      <div class=s><span>${esc(m.type)}</span><span>${esc(m.lang||'')}</span>
        <span>${esc(m.networks||0)} net</span><span>${esc(m.fidelity)}</span></div>
    </div>`).join('') : '<div class=empty style=""padding:14px"">No match.</div>';
  $('#list').querySelectorAll('.item').forEach(el =>
    el.onclick=()=>{ sel=el.dataset.n; tab='blocks'; syncTabs(); render(); });
}

// ── overview ───────────────────────────────────────────────────────────────
function donut(data, size){
  const total = Object.values(data).reduce((a,b)=>a+b,0) || 1;
  const R=size/2, r=R*0.62; let a0=-Math.PI/2, out='';
  Object.entries(data).forEach(([k,v])=>{
    const a1 = a0 + v/total*Math.PI*2, big = (a1-a0) > Math.PI ? 1 : 0;
    const p = (rad,ang)=>[R+rad*Math.cos(ang), R+rad*Math.sin(ang)];
    const [x1,y1]=p(R,a0), [x2,y2]=p(R,a1), [x3,y3]=p(r,a1), [x4,y4]=p(r,a0);
    out += `<path d=""M${x1} ${y1} A${R} ${R} 0 ${big} 1 ${x2} ${y2} L${x3} ${y3} A${r} ${r} 0 ${big} 0 ${x4} ${y4} Z""
             fill=""${FID_COLOR[k]||'#94a3b8'}""><title>${esc(k)}: ${v}</title></path>`;
    a0 = a1;
  });
  return `<svg class=donut width=""${size}"" height=""${size}"" viewBox=""0 0 ${size} ${size}"">${out}
    <text x=""${R}"" y=""${R-2}"" text-anchor=middle font-size=""19"" font-weight=""700"">${D.project.readable_percent??0}%</text>
    <text x=""${R}"" y=""${R+13}"" text-anchor=middle font-size=""9.5"" fill=""#94a0b0"">readable</text></svg>`;
}
const FID_COLOR = {native:'#3ddc97', derived:'#ffb020', projection_partial:'#ff9a6c',
                   opaque:'#f87171', unrepresentable:'#ff5c5c', absent:'#ef4444'};

function overview(){
  const p=D.project, c=p.counts||{}, f=p.fidelity||{};
  let h='';
  if(D.stale) h+=`<div class=""callout bad"">${esc(D.stale)}</div>`;
  h+=`<h2>${esc((p.plcs||[]).join(', ')||'Project')}</h2>
      <div class=sub>${esc(p.source)}<br>scanned ${esc(p.generated_utc)} · torvenex ${esc(p.torvenex_version)}</div>`;
  h+='<div class=grid>'+card(c.artifacts,'artifacts')+card(c.networks,'networks')+
     card(D.unreachable.length,'unreachable')+
     card(Object.keys(typeUsage()).length,'UDTs in use')+'</div>';

  const fails=p.failures||[];
  if(fails.length) h+=`<div class=""callout bad""><b>${fails.length} artifact(s) failed to parse</b><br>`+
     fails.slice(0,10).map(x=>esc(x.file)+' — '+esc(x.reason)).join('<br>')+'</div>';

  h+='<h3>Coverage</h3><div style=""display:flex;gap:26px;align-items:center;flex-wrap:wrap"">';
  h+=donut(f,150);
  h+='<table style=""flex:1;min-width:330px""><tr><th>State</th><th>Count</th><th>Meaning</th></tr>'+
     Object.entries(f).map(([k,v])=>
       `<tr><td>${fidTag(k)}</td><td>${v}</td><td>${esc((p.fidelity_legend||{})[k])}</td></tr>`).join('')+
     '</table></div>';

  h+='<h3>Program architecture</h3>'+diagArchitecture();
  h+='<h3>By type</h3>'+bars(c.by_type||{},k=>TYPE_COLOR[k]||'#4da3ff');
  h+='<h3>By language</h3>'+bars(c.by_language||{},()=> '#4da3ff');
  return h;
}
const card=(v,l)=>`<div class=card><div class=v>${v??0}</div><div class=l>${l}</div></div>`;
function bars(o,col){
  const max=Math.max(1,...Object.values(o));
  return '<table>'+Object.entries(o).map(([k,v])=>
    `<tr><td style=""width:140px"">${esc(k)}</td><td style=""width:55px"">${v}</td>
     <td><div style=""height:9px;border-radius:5px;background:${col(k)};
       width:${(v/max*100).toFixed(1)}%""></div></td></tr>`).join('')+'</table>';
}

// ── diagrams tab ───────────────────────────────────────────────────────────
const DIAGRAMS = [
  ['callmap','Call map','Every block as a metadata node, grouped by architecture layer, edges labelled with instance names.'],
  ['architecture','Architecture','Organisation blocks and the layers they drive.'],
  ['calls','Call graph','Every block-to-block call, from CallInfo.'],
  ['focus','Block neighbourhood','Callers and callees of the selected block.'],
  ['tagflow','Tag dataflow','Which blocks write a symbol, and which read it.'],
  ['types','UDT usage','User-defined types and the blocks that declare them.'],
  ['composition','Type composition','Which UDTs are built from which — including through arrays.'],
  ['structure','Structure map','What a DB or UDT is made of, sized by element count after array expansion.'],
  ['arrays','Array usage','Which indices of each array the program actually touches.'],
  ['instances','Instance tree','FB instances, including arrays of instances.']
];
function diagramsView(){
  const d = DIAGRAMS.find(x=>x[0]===diag) || DIAGRAMS[0];
  let h = '<h2>Diagrams</h2><div style=""display:flex;gap:6px;flex-wrap:wrap;margin:10px 0"">'+
    DIAGRAMS.map(([k,label])=>`<button onclick=""setDiag('${k}')"" style=""
      background:${k===diag?'var(--accent)':'var(--panel)'};color:${k===diag?'#fff':'var(--dim)'};
      border:1px solid var(--line);border-radius:7px;padding:6px 13px;cursor:pointer;font-size:13px"">${label}</button>`).join('')+
    '</div>'+`<div class=sub>${esc(d[2])}</div>`;

  if(diag==='callmap')      h += diagCallMap();
  else if(diag==='architecture') h += diagArchitecture();
  else if(diag==='calls')   h += diagCallGraph(null);
  else if(diag==='focus')   h += sel ? `<h3>${esc(sel)}</h3>`+diagNeighbourhood(sel)
                                     : '<div class=empty>Pick a block in the list first.</div>';
  else if(diag==='tagflow') h += `<input id=""tq2"" value=""${esc(trackQ)}"" placeholder=""Symbol, e.g. DB_HMI.Tank…""
        style=""width:100%;max-width:460px;padding:8px 10px;background:var(--panel2);
        border:1px solid var(--line);border-radius:7px;color:var(--fg);margin-bottom:8px"">`
        + diagTagFlow(trackQ);
  else if(diag==='types')   h += diagTypeUsage();
  else if(diag==='composition') h += diagTypeComposition();
  else if(diag==='structure') h += sel ? `<h3>${esc(sel)}</h3>`+diagStructure(sel)
        : '<div class=empty>Pick a DB or UDT in the list first.</div>';
  else if(diag==='arrays')  h += diagArrayUsage();
  else if(diag==='instances') h += diagInstanceTree();
  return h;
}
function setDiag(k){ diag=k; render(); }

// ── block view ─────────────────────────────────────────────────────────────
function blockView(){
  if(!sel||!BY[sel]) return '<div class=empty>Select a block from the list.</div>';
  const b=BY[sel];
  let h=`<h2>${esc(b.type)} ${esc(b.name)}</h2>`;
  if(b.title) h+=`<div style=""font-size:15px;margin-bottom:6px"">${esc(b.title)}</div>`;
  h+=`<div class=sub>${esc(b.id)} · #${esc(b.number)} · ${esc(b.raw_language)} · ${esc(b.group_path||'(root)')}</div>`;
  h+=fidTag(b.fidelity);
  if(b.is_safety) h+='<span class=""tag unrepresentable"">SAFETY</span>';
  if(b.is_protected) h+='<span class=""tag opaque"">know-how protected</span>';
  if(b.has_logic===false) h+='<span class=tag>no logic</span>';
  if(b.fidelity_note) h+=`<div class=callout>${esc(b.fidelity_note)}</div>`;
  if(b.comment) h+=`<h3>Description</h3><pre style=""white-space:pre-wrap"">${linkify(esc(b.comment))}</pre>`;

  // ── cross-references: every angle from which this artifact is referenced ──
  const X = referencesTo(b.name);
  const anyXref = X.callers.length||X.callees.length||X.typeUsers.length||X.instances.length;
  if(anyXref){
    h+='<h3>Cross-references</h3><div class=xrefgrid>';
    const box=(t,rows)=> rows.length?`<div class=xb><h5>${t} (${rows.length})</h5>${rows.join('')}</div>`:'';

    h+=box('Called by', X.callers.map(c=>
      `<div><a onclick=""go(${jsa(c.block)})"">${esc(c.block)}</a>${
        c.instance?` <code style=""color:var(--dim)"">${esc(c.instance)}</code>`:''}</div>`));

    h+=box('Calls', X.callees.map(c=>
      `<div><a onclick=""go(${jsa(c.block)})"">${esc(c.block)}</a>
        <span class=tag>${esc(c.type)}</span>${BY[c.block]?'':'<span class=""tag unrepresentable"">missing</span>'}</div>`));

    h+=box('Type used by', X.typeUsers.map(u=>
      `<div><a onclick=""go(${jsa(u.block)})"">${esc(u.block)}</a></div>`));

    // Constants referenced here, resolved to their values.
    const cu = Object.entries(CONSTS).filter(([n])=>
      (XREF.constUsers[n]||[]).some(u=>u.block===b.name));
    h+=box('Constants used', cu.map(([n,info])=>
      `<div><code>${esc(n)}</code> = <b>${esc(info.value)}</b>
        <a style=""color:var(--dim)"" onclick=""go(${jsa(info.table)})"">${esc(info.table)}</a></div>`));

    h+='</div>';
    h+=diagNeighbourhood(b.name);
  }

  if(b.interface?.length){
    h+='<h3>Structure</h3>'+diagStructure(b.name);
    h+='<h3>Interface</h3>';
    b.interface.forEach(s=>{
      h+=`<h4>${esc(s.section)}</h4><table><tr><th>Member</th><th>Type</th><th>Start</th><th>Comment</th></tr>`
        + members(s.members,0)+'</table>';
    });
  }
  if(b.constants?.length){
    h+=`<h3>Constants (${b.constants.length})</h3><table><tr><th>Name</th><th>Value</th></tr>`+
       b.constants.map(c=>`<tr><td class=mono>${esc(c.name)}</td><td class=mono>${esc(c.value)}</td></tr>`).join('')+
       '</table>';
  }
  if(b.tags?.length){
    h+=`<h3>Tags (${b.tags.length})</h3><table><tr><th>Address</th><th>Name</th><th>Type</th><th>Comment</th></tr>`+
       b.tags.map(t=>`<tr><td class=mono>${esc(t.address)}</td><td>${esc(t.name)}</td>
         <td class=mono>${esc(t.type)}</td><td>${esc(t.comment)}</td></tr>`).join('')+'</table>';
  }
  if(b.networks?.length){
    h+='<h3>Logic</h3>';
    b.networks.forEach(n=>{
      h+=`<div class=net><div class=h><span>Network ${n.index}</span>
          <span style=""font-weight:400"">${esc(n.title||'')}</span>
          <span style=""margin-left:auto"">${fidTag(n.fidelity)}</span></div><div class=b>`;
      if(n.empty) h+='<div class=empty>Empty network.</div>';
      else if(n.reason) h+=`<div class=callout>${esc(n.reason)}</div>`;
      else {
        if(n.comment) h+=`<div class=cm style=""margin-bottom:7px"">${esc(n.comment)}</div>`;
        // Block and UDT names inside the logic become links, so a call in the code
        // navigates the same way the call graph does.
        h+=`<pre>${linkify(hl(n.scl))}</pre>`;
        if(n.writes?.length||n.reads?.length){
          h+='<div class=edges>';
          if(n.writes?.length) h+='<div><b>writes</b> '+n.writes.map(w=>
            `<a onclick=""track(${jsa(w)})""><code>${esc(w)}</code></a>`).join(', ')+'</div>';
          if(n.reads?.length) h+='<div><b>reads</b> '+n.reads.map(w=>
            `<a onclick=""track(${jsa(w)})""><code>${esc(w)}</code></a>`).join(', ')+'</div>';
          h+='</div>';
        }
      }
      h+='</div></div>';
    });
  }
  return h;
}
function members(ms,d){
  if(!ms) return '';
  return ms.map(m=>{
    // Show what an array actually costs, and make a UDT reference navigable.
    const n = m.array ? (m.array.elements!=null
        ? `<span class=tag>${m.array.elements} el</span>`
        : `<span class=""tag opaque"" title=""${esc(m.array.elements_unknown_reason||'')}"">size ?</span>`) : '';
    const t = (m.is_user_type && BY[m.element_type])
        ? `<a onclick=""go(${jsa(m.element_type)})"">${esc(m.type)}</a>` : esc(m.type);
    return `<tr><td style=""padding-left:${9+d*16}px"">${esc(m.name)}</td>
      <td class=mono>${t} ${n}</td><td class=mono>${esc(m.start_value)}</td>
      <td>${esc(m.comment)}</td></tr>`+members(m.members,d+1);
  }).join('');
}

// ── tags ───────────────────────────────────────────────────────────────────
function track(sym){ trackQ=sym; tab='tags'; syncTabs(); render(); }
function tagsView(){
  let h=`<h2>Tag tracking</h2>
   <input id=""tq"" value=""${esc(trackQ)}"" placeholder=""Type a tag or variable…""
    style=""width:100%;max-width:520px;padding:8px 10px;background:var(--panel2);
    border:1px solid var(--line);border-radius:7px;color:var(--fg);margin-bottom:6px"">
   <div class=sub>Direction comes from LAD/FBD wire topology (exact) or SCL token order.
   STL and GRAPH contribute no edges rather than guesses.</div>`;
  if(!trackQ) return h+'<div class=empty>Enter a symbol, or click one in a block’s reads/writes.</div>';

  const q=trackQ.toLowerCase(), W=[],R=[];
  D.blocks.forEach(b=>(b.networks||[]).forEach(n=>{
    (n.writes||[]).forEach(s=>{ if(s.toLowerCase().includes(q)) W.push({b,n,s}); });
    (n.reads ||[]).forEach(s=>{ if(s.toLowerCase().includes(q)) R.push({b,n,s}); });
  }));
  const wb=new Set(W.map(x=>x.b.name));
  if(wb.size>1) h+=`<div class=callout><b>${wb.size} different blocks write this.</b>
     In PLC scan order the last write wins, so execution order decides the value.</div>`;
  h+='<h3>Dataflow</h3>'+diagTagFlow(trackQ);
  h+=`<h3>Written in ${W.length} place(s)</h3>`+sites(W);
  h+=`<h3>Read in ${R.length} place(s)</h3>`+sites(R);
  return h;
}
function sites(a){
  if(!a.length) return '<div class=empty>None.</div>';
  return a.slice(0,60).map(x=>`<div class=net><div class=h>
      <a onclick=""go(${jsa(x.b.name)})"">${esc(x.b.name)}</a>
      <span style=""font-weight:400"">network ${x.n.index} ${esc(x.n.title||'')}</span>
      <span style=""margin-left:auto""><code>${esc(x.s)}</code></span></div>
      <div class=b><pre>${hl((x.n.scl||'').slice(0,700))}</pre></div></div>`).join('')
    + (a.length>60?`<div class=empty>… and ${a.length-60} more.</div>`:'');
}

// ── I/O ────────────────────────────────────────────────────────────────────
function ioView(){
  const tt=D.blocks.filter(b=>(b.tags||[]).length);
  if(!tt.length) return '<div class=empty>No tag tables in this export.</div>';
  let h='<h2>I/O map</h2>';
  tt.forEach(b=>{
    const g={};
    b.tags.forEach(t=>{
      const p=(t.name||'').split('_');
      const k=(p[0]||'').toUpperCase()==='IO'&&p[1]?p[1]:(p[0]||'(other)');
      (g[k]=g[k]||[]).push(t);
    });
    const groups=Object.entries(g).sort((a,b2)=>b2[1].length-a[1].length);
    const total=b.tags.length;

    h+=`<h3>${esc(b.name)} — ${total} tags</h3>`;
    // One bar showing how the address space divides across devices — the quickest
    // read of ""where does this PLC's I/O actually live"".
    h+='<div class=iobar>'+groups.map(([k,ts],i)=>
      `<span title=""${esc(k)}: ${ts.length}"" style=""width:${ts.length/total*100}%;
        background:${['#4da3ff','#3ddc97','#ffb020','#a78bfa','#22d3ee','#f472b6','#f59e0b','#94a3b8'][i%8]}""></span>`).join('')+'</div>';
    h+='<div class=lgs style=""margin-bottom:10px"">'+groups.map(([k,ts],i)=>
      `<span class=lg><i style=""background:${['#4da3ff','#3ddc97','#ffb020','#a78bfa','#22d3ee','#f472b6','#f59e0b','#94a3b8'][i%8]}""></i>${esc(k)} (${ts.length})</span>`).join('')+'</div>';

    groups.forEach(([k,ts])=>{
      h+=`<h4>${esc(k)} (${ts.length})</h4><table>
        <tr><th>Address</th><th>Tag</th><th>Type</th><th>Comment</th></tr>`+
        ts.map(t=>`<tr><td class=mono>${esc(t.address)}</td><td>${esc(t.name)}</td>
          <td class=mono>${esc(t.type)}</td><td>${esc(t.comment)}</td></tr>`).join('')+'</table>';
    });
  });
  return h;
}

// ── shell ──────────────────────────────────────────────────────────────────
function go(n){ if(!BY[n]) return; sel=n; tab='blocks'; syncTabs(); renderList(); render();
                $('#view').scrollTop=0; }
function syncTabs(){ document.querySelectorAll('nav button')
  .forEach(b=>b.classList.toggle('on', b.dataset.t===tab)); }
function render(){
  $('#view').innerHTML =
    tab==='everything'?universeView(): tab==='system'?systemMapView(): tab==='atlas'?atlasView(): tab==='overview'?overview(): tab==='blocks'?blockView():
    tab==='diagrams'?diagramsView(): tab==='tags'?tagsView(): ioView();
  wireDiagrams();
  bindTagInput('#tq'); bindTagInput('#tq2');
  // Search highlights whatever is on screen, so a query follows you across tabs
  // instead of only filtering the sidebar.
  highlightView($('#q').value.trim());
}
function bindTagInput(selr){
  const el=$(selr); if(!el) return;
  el.oninput=e=>{ trackQ=e.target.value; const p=el.selectionStart;
    render(); const n=$(selr); if(n){ n.focus(); n.setSelectionRange(p,p); } };
}
document.querySelectorAll('nav button').forEach(b=>
  b.onclick=()=>{ tab=b.dataset.t; syncTabs(); render(); });
$('#q').oninput=()=>{ renderList(); highlightView($('#q').value.trim()); }; $('#fType').onchange=renderList; $('#fLang').onchange=renderList;
$('#hmeta').textContent =
  `${(D.project.plcs||[]).join(', ')} · ${D.project.counts?.artifacts??0} artifacts · ${D.project.readable_percent??0}% readable`;
buildXref(); buildLinkRe(); initFilters(); renderList(); render();
</script>
</body>
</html>";

        /// <summary>
        /// Writes one HTML file holding the whole index. The file must open from disk with no other
        /// files beside it. log is optional. Every block listed in the manifest for which GetBlock
        /// returns a body is embedded. Entries without a body stay in the manifest, and the page
        /// shows those as missing or body-missing nodes instead of dropping them.
        /// </summary>
        public static void Generate(TorvenexIndex index, string outFile, Action<string> log = null)
        {
            // A no-op logger lets the rest of the method call log unconditionally.
            log = log ?? (_ => { });

            // Embed full block detail for everything in the manifest. The payload is the
            // bulk of the file; trimming it to "the ones worth clicking" is exactly the
            // kind of silent selectivity this tool exists to avoid.
            var blocks = new JArray();
            // Blocks are embedded in manifest order. The foreach casts each element to JObject, so
            // any manifest element that is not an object throws an InvalidCastException here
            // rather than being skipped.
            foreach (JObject m in index.Manifest)
            {
                // The manifest id is the lookup key. The page itself keys everything by block name
                // (BY[b.name]), so ids never appear in the page's navigation.
                var b = index.GetBlock((string)m["id"]);
                // A null body is skipped, which is why the logged block count can be lower than
                // the manifest length.
                if (b != null) blocks.Add(b);
            }

            // These five keys are exactly what the page reads as D.project, D.manifest, D.blocks,
            // D.unreachable and D.stale. project falls back to an empty object so lookups like
            // D.project.plcs and D.project.counts yield undefined instead of failing. unreachable
            // must stay an array because the page reads its length and slices it. A null stale
            // value is falsy, so no warning callout is drawn. The sequences are copied through
            // Cast<object>().ToArray() so the params object[] JArray constructor adds each item as
            // its own element.
            var data = new JObject
            {
                ["project"]     = index.Project ?? new JObject(),
                ["manifest"]    = new JArray(index.Manifest.Cast<object>().ToArray()),
                ["blocks"]      = blocks,
                ["unreachable"] = new JArray(index.UnreachableBlocks().Cast<object>().ToArray()),
                ["stale"]       = index.StalenessWarning()
            };

            // JSON can contain </script>, which would close the host tag mid-payload.
            var json = data.ToString(Formatting.None)
                           .Replace("<", "\\u003c");

            // Spliced in at the diagrams placeholder, this script shares scope with the page's D,
            // BY, esc, jsa, go, track, donut and bars. buildXref fills XREF once with callers,
            // callees, instances, typeUsers, writers and readers, tagging base-path entries
            // viaArray. Constant users come from one whole-word regex run over network text and
            // member types. diagMatrix sizes cells as max(7, min(15, floor(760/N))), so 40 blocks
            // give 15 px and 200 give 7. focusHit wraps with (i + count) % count, so stepping back
            // from hit 0 of 5 lands on hit 4. The system map, call map and Everything view use the
            // fixed ids sm, cm and uni for zoomFit.
            const string diagrams = @"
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
            onclick=""go(${jsa(k)})""><title>${esc(k)}</title>
        <rect width=""${p.w}"" height=""${p.h}"" rx=""6""/>
        <rect width=""3.5"" height=""${p.h}"" rx=""2"" fill=""${c}""/>
        <text x=""12"" y=""12"" class=""nl"">${esc(label)}</text>
        <text x=""12"" y=""21"" class=""ns"">${esc(sub)}</text></g>`;
  });

  const legend = [...new Set(nodes.map(typeOf))].map(t =>
    `<span class=lg><i style=""background:${TYPE_COLOR[t]||'#94a3b8'}""></i>${esc(t)}</span>`).join('');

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
          <td><a onclick=""track(${jsa(base.replace('[]',''))})"">track</a></td></tr>`;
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
      `<tr><td><a onclick=""go(${jsa(r.owner)})"">${esc(r.owner)}</a></td>
       <td><a onclick=""go(${jsa(r.target)})"">${esc(r.target)}</a></td>
       <td class=mono>${esc(r.instance)}${r.arr?'[]':''}</td>
       <td>${r.count}${r.arr?' <span class=tag>array</span>':''}</td></tr>`).join('') + '</table>';
  if(multi.length)
    h += `<div class=callout><b>${multi.length} array(s) of FB instances.</b> Each is many live
      instances sharing one block — a single edge in the call graph but
      ${multi.map(m=>m.count).join(', ')} independent state machines at runtime.</div>`;
  return h;
}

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
  return escapedHtml.replace(LINK_RE, m => `<a class=xl onclick=""go(${jsa(m)})"">${m}</a>`);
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
                      !['SCRIPT','STYLE','MARK'].includes(n.parentNode.nodeName) &&
                      !n.parentNode.closest('svg'))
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
            onclick=""go(${jsa(n)})"">${esc(short)}</text>`;
    s += `<text x=""${LBL+i*CELL+CELL-2}"" y=""${LBL-6}"" text-anchor=start
            transform=""rotate(-90 ${LBL+i*CELL+CELL-2} ${LBL-6})""
            style=""font:${Math.min(10,CELL)}px system-ui;fill:var(--dim);cursor:pointer""
            onclick=""go(${jsa(n)})"">${esc(short)}</text>`;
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
      h += `<div onclick=""go(${jsa(m.name)})"" title=""${esc(m.name)}
${esc(m.type)} · ${esc(m.lang||'')} · ${n} network(s) · ${esc(m.fidelity)}""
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
    `<tr><td class=mono><a onclick=""track(${jsa(s)})"">${esc(s)}</a></td>
     <td style=""text-align:right""><span class=""tag ${blocks>3?'unrepresentable':'derived'}"">${blocks} writers</span></td>
     <td style=""text-align:right;color:var(--dim)"">${sites} sites</td></tr>`)), 2);

  h += panel('Largest arrays (after expansion)', miniTable(arrs.slice(0,12).map(([b,n,t,cnt])=>
    `<tr><td><a onclick=""go(${jsa(b)})"">${esc(b)}</a><span style=""color:var(--dim)"">.${esc(n)}</span></td>
     <td class=mono style=""color:var(--dim)"">${esc(t||'')}</td>
     <td style=""text-align:right""><b>${cnt}</b></td></tr>`)), 2);

  h += panel('Most-used types', miniTable(types.map(([t,n])=>
    `<tr><td><a onclick=""go(${jsa(t)})"">${esc(t)}</a></td>
     <td style=""text-align:right"">${n}</td></tr>`)));

  h += panel('Unreachable', D.unreachable.length
    ? miniTable(D.unreachable.slice(0,12).map(n=>
        `<tr><td><a onclick=""go(${jsa(n)})"">${esc(n)}</a></td></tr>`)) +
      (D.unreachable.length>12?`<div class=empty>+${D.unreachable.length-12} more</div>`:'')
    : '<div class=empty>All reachable.</div>');

  h += panel('Program architecture', diagArchitecture(), 3);
  h += panel('Dependency matrix', diagMatrix(), 3);
  h += panel('Project map', diagProjectMap(), 3);

  return h + '</div>';
}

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
      s += `<g class=""nd io"" onclick=""go(${jsa(t)})"" transform=""translate(16,${y})"">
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

    s += `<g class=""nd${bad?' warn':''}"" data-n=""${esc(n)}"" onclick=""go(${jsa(n)})""
        transform=""translate(${p.x},${p.y})"">
      <rect width=""${p.w}"" height=""${p.h}"" rx=""6""/>
      <rect width=""3.5"" height=""${p.h}"" rx=""2"" fill=""${col}""/>
      <text x=""11"" y=""13"" class=nl>${esc(n.length>22?n.slice(0,21)+'…':n)}</text>
      <text x=""11"" y=""24"" class=ns>${esc(facts)}</text>
      ${inst>1?`<circle cx=""${p.w-9}"" cy=""9"" r=""6"" fill=""var(--warn)""/>
        <text x=""${p.w-9}"" y=""12"" text-anchor=middle style=""font:8px system-ui;fill:#111"">${inst}</text>`:''}
      <title>${esc(n)}
${esc(b.type)} · ${esc(b.raw_language||'')} · ${nets} network(s) · ${esc(fid)}${inst>1?'\n'+inst+' instances':''}${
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
      s += `<g class=""nd db"" data-n=""${esc(n)}"" onclick=""go(${jsa(n)})""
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
    const nx=((BY[x]||{}).number||''), ny=((BY[y]||{}).number||'');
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
    const b = BY[m.name] || {};
    const nets = (b.networks||[]).length;
    const calls = (b.calls||[]).length;
    const dead = unreach.has(m.name);
    const col = TYPE_COLOR[m.type] || '#94a3b8';
    const badFid = b.fidelity && b.fidelity!=='native' && b.fidelity!=='derived';
    s += `<g class=""nd cmnode${dead?' miss':''}"" data-n=""${esc(m.name)}"" onclick=""go(${jsa(m.name)})""
        transform=""translate(${p.x},${p.y})"">
      <rect width=""${p.w}"" height=""${p.h}"" rx=""7""${dead?' stroke-dasharray=\""5 3\""':''}/>
      <rect width=""4"" height=""${p.h}"" rx=""2"" fill=""${col}""/>
      <text x=""12"" y=""15"" class=cmt1>${esc(m.type)} ${esc(m.number||'')}</text>
      <text x=""12"" y=""30"" class=cmt2>${esc(m.name.length>24?m.name.slice(0,23)+'…':m.name)}</text>
      <text x=""12"" y=""44"" class=cmt3>${esc(m.lang||'')} · ${nets} net · calls ${calls}${
        badFid?' · ⚠':''}${dead?' · UNREACHABLE':''}</text>
      <title>${esc(m.name)}
${esc(m.type)} ${esc(m.number||'')} · ${esc(m.lang||'')} · ${nets} networks · calls ${calls}${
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
  Object.values(cols).forEach(a=>a.sort((x,y)=>(((BY[x]||{}).number||'')+'').localeCompare(((BY[y]||{}).number||'')+'',undefined,{numeric:true})));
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
      s+=`<g class=""nd ionode"" data-n=""${esc(t)}"" onclick=""go(${jsa(t)})"" transform=""translate(${PAD},${y})"">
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
    const b=BY[m.name]||{}, nets=(b.networks||[]).length, calls=(b.calls||[]).length, dead=unreach.has(m.name);
    const col=TYPE_COLOR[m.type]||'#94a3b8';
    const inst=(XREF.instances[m.name]||[]).length;
    s+=`<g class=""nd cmnode${dead?' miss':''}"" data-n=""${esc(m.name)}"" onclick=""go(${jsa(m.name)})"" transform=""translate(${p.x},${p.y})"">
      <rect width=""${p.w}"" height=""${p.h}"" rx=""7""${dead?' stroke-dasharray=\""5 3\""':''}/><rect width=""4"" height=""${p.h}"" rx=""2"" fill=""${col}""/>
      <text x=""12"" y=""15"" class=cmt1>${esc(m.type)} ${esc(m.number||'')}</text>
      <text x=""12"" y=""30"" class=cmt2>${esc(m.name.length>23?m.name.slice(0,22)+'…':m.name)}</text>
      <text x=""12"" y=""44"" class=cmt3>${esc(m.lang||'')} · ${nets}n · c${calls}${dead?' · UNREACH':''}</text>
      ${inst>1?`<circle cx=""${p.w-9}"" cy=""9"" r=""7"" fill=""var(--warn)""/><text x=""${p.w-9}"" y=""12.5"" text-anchor=middle style=""font:8px system-ui;fill:#111"">${inst}</text>`:''}
      <title>${esc(m.name)}
${esc(m.type)} ${esc(m.number||'')} · ${esc(m.lang||'')} · ${nets} net · calls ${calls}${inst>1?'\n'+inst+' instances':''}${dead?'\nUNREACHABLE':''}</title></g>`;
  });
  // DB bus
  if(U.data && dbs.length){
    s+=`<text x=""${PAD}"" y=""${busY+11}"" class=colh>SHARED DATA (global DBs)</text>`;
    Object.entries(dbPos).forEach(([n,p])=>{ const wr=new Set((XREF.writers[n]||[]).map(w=>w.block)).size;
      s+=`<g class=""nd dbnode"" data-n=""${esc(n)}"" onclick=""go(${jsa(n)})"" transform=""translate(${p.x},${p.y})"">
        <rect width=""${p.w}"" height=""${p.h}"" rx=""7""/><rect width=""4"" height=""${p.h}"" rx=""2"" fill=""#ffb020""/>
        <text x=""11"" y=""14"" class=cmt2>${esc(n.length>20?n.slice(0,19)+'…':n)}</text>
        <text x=""11"" y=""28"" class=cmt3>${wr>1?wr+' writers':'db'}</text><title>${esc(n)}</title></g>`;
    });
  }
  // UDT band
  if(sharedTypes.length){
    s+=`<text x=""${PAD}"" y=""${bandY+11}"" class=colh>SHARED TYPES (used by ≥2 blocks)</text>`;
    sharedTypes.forEach(n=>{ const p=tPos[n], u=(typeUsers[n]||new Set()).size;
      s+=`<g class=""nd udtnode"" data-n=""${esc(n)}"" onclick=""go(${jsa(n)})"" transform=""translate(${p.x},${p.y})"">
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

            string html = Template
                .Replace("/*__DIAGRAMS__*/", diagrams)
                .Replace("/*__DATA__*/", json);

            // GetFullPath resolves a bare file name against the working directory, so a directory
            // is almost always found. GetDirectoryName returns null only for a root path, which
            // the next check covers.
            string dir = Path.GetDirectoryName(Path.GetFullPath(outFile));
            // CreateDirectory creates any missing parent folders and does nothing when the
            // directory already exists.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The file is written as UTF-8 without a byte-order mark, matching the page's meta
            // charset. Characters such as …, ◆ and ≥ in the template and in block names need UTF-8
            // to survive.
            File.WriteAllText(outFile, html, new UTF8Encoding(false));

            // Integer division rounds down, so a file under 1024 bytes reports 0 KB. N0 adds
            // thousands separators using the current culture.
            long kb = new FileInfo(outFile).Length / 1024;
            // The count is blocks actually embedded, not manifest entries, so a gap between the
            // two numbers means some bodies could not be found.
            log($"Wrote {outFile} ({kb:N0} KB, {blocks.Count} blocks embedded)");
        }
    }
}
