/*
 * Builds a JavaScript snippet that restyles the designer canvas page. It sets the page background
 * and the opacity of the minor grid. In focus mode it also overlays a major grid whose cells are
 * five minor cells wide. Each run disconnects the previous observer and deletes the earlier
 * major-grid nodes first. A disabled call removes the injected style element and stops there.
 */
namespace DrareTor.Studio.Services;

internal static class FluidCanvasAppearance
{
    /// <summary>
    /// Opacities are formatted with the invariant culture so CSS always gets a dot decimal, for
    /// example 0.35 rather than "0,35". Colour strings are inserted as given.
    /// </summary>
    internal static string Script(bool enabled, bool focus, string background, string minor, double minorOpacity, string major, double majorOpacity)
    {
        // The opacity rule targets the rect filled by the #grid pattern, which draws the minor
        // grid.
        var style = $"html,body{{background:{background} !important;}} svg.designer > rect[fill='url(#grid)']{{opacity:{minorOpacity.ToString(System.Globalization.CultureInfo.InvariantCulture)};}}";
        // These selectors use the draretor-fluid-major class the script gives its generated
        // pattern and overlay, so the major colour and opacity reach only those nodes.
        if (focus)
            style += $"svg.designer > defs > pattern#grid > path{{stroke:{minor};}} svg.designer .draretor-fluid-major{{pointer-events:none;}} svg.designer rect.draretor-fluid-major{{opacity:{majorOpacity.ToString(System.Globalization.CultureInfo.InvariantCulture)};}} svg.designer pattern.draretor-fluid-major > path{{stroke:{major};}}";

        // $$ makes single braces literal JavaScript and {{ }} C# holes. Serialize turns the flags
        // into true/false and the CSS into a quoted, escaped JS string. update derives the major
        // size from the minor width, e.g. 20 gives 100. It skips work when an overlay already
        // exists, so repeated mutations do not stack copies. It removes stale overlays when the
        // grid is gone.
        return $$"""
(() => {
  const id = 'draretor-fluid-chrome', app = document.getElementById('app');
  window.__drareTorFluidGrid?.disconnect();
  window.__drareTorFluidGrid = null;
  app?.querySelectorAll('.draretor-fluid-major').forEach(node => node.remove());
  let style = document.getElementById(id);
  if (!{{System.Text.Json.JsonSerializer.Serialize(enabled)}}) { style?.remove(); return; }
  if (!style) { style = document.createElement('style'); style.id = id; document.head.appendChild(style); }
  style.textContent = {{System.Text.Json.JsonSerializer.Serialize(style)}};
  if (!{{System.Text.Json.JsonSerializer.Serialize(focus)}} || !app) return;
  const update = () => {
    const svg = app.querySelector('svg.designer'); if (!svg) return;
    const grid = svg.querySelector('defs > pattern#grid');
    const rect = svg.querySelector(':scope > rect[fill="url(#grid)"]');
    if (!grid || !rect) { svg.querySelectorAll('.draretor-fluid-major').forEach(node => node.remove()); return; }
    if (svg.querySelector('.draretor-fluid-major')) return;
    const size = Number(grid.getAttribute('width')) * 5;
    if (!(size > 0) || !Number.isFinite(size)) return;
    const ns = 'http://www.w3.org/2000/svg';
    const pattern = document.createElementNS(ns, 'pattern');
    pattern.setAttribute('id', 'draretor-fluid-major-grid'); pattern.setAttribute('class', 'draretor-fluid-major');
    pattern.setAttribute('width', size); pattern.setAttribute('height', size); pattern.setAttribute('patternUnits', 'userSpaceOnUse');
    const path = document.createElementNS(ns, 'path');
    path.setAttribute('d', `M ${size} 0 L 0 0 0 ${size}`); path.setAttribute('fill', 'none'); path.setAttribute('stroke-width', '1');
    pattern.appendChild(path); grid.parentNode.appendChild(pattern);
    const overlay = document.createElementNS(ns, 'rect');
    for (const name of ['x','y','width','height']) if (rect.hasAttribute(name)) overlay.setAttribute(name, rect.getAttribute(name));
    overlay.setAttribute('class', 'draretor-fluid-major'); overlay.setAttribute('fill', 'url(#draretor-fluid-major-grid)');
    overlay.setAttribute('pointer-events', 'none'); rect.after(overlay);
  };
  // The renderer rebuilds SVG during pan/zoom/selection. This observer is passive, has no timer,
  // modifies only two decorative grid nodes, and is disconnected on theme change / document disposal.
  const observer = new MutationObserver(update); window.__drareTorFluidGrid = observer;
  observer.observe(app, {childList:true, subtree:true}); update();
})();
""";
    }
}
