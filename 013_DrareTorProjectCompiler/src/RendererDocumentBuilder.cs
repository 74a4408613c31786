/*
 * BuildShell inlines GetStyleSheet and GetJavaScript into one raw-string page. Markup, style and
 * script therefore share the element ids (screen, faceplate-screen, login, status,
 * faceplate-title, faceplate-close), and these must stay in step. The $$ prefix lets single braces
 * in CSS and script pass through literally; only double braces interpolate. The data-editor
 * attribute is read once by the script. When it is false, the script fetches the manifest, opens
 * the default screen and follows the value stream; when it is true, drawing is left to
 * window.draretor.render.
 */
namespace DrareTor.ProjectCompiler;

/// <summary>
/// The HMI viewer that goes into every package: one HTML page with its style sheet and script inlined
/// (the runtime's content policy allows only inline style and script). It loads the scenes from the
/// runtime, draws each node as a positioned box with its text and live bound value, follows the value
/// stream and sends button actions.
/// </summary>
public sealed class RendererDocumentBuilder
{
    /// <summary>The viewer page. In editor mode it loads nothing itself and draws what the host hands to <c>window.draretor.render(scene)</c>.</summary>
    public string BuildShell(bool editorMode) =>
        $$"""
        <!DOCTYPE html>
        <html lang="en">
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>DrareTor HMI</title>
        <style>
        {{GetStyleSheet()}}
        </style>
        </head>
        <body data-editor="{{(editorMode ? "true" : "false")}}">
        <div id="viewport"><div id="screen"></div></div>
        <form id="login" hidden>
          <input name="user" autocomplete="username" placeholder="User">
          <input name="password" type="password" autocomplete="current-password" placeholder="Password">
          <button type="submit">Sign in</button>
        </form>
        <div id="faceplate" hidden><div class="bar"><span id="faceplate-title"></span><button id="faceplate-close" type="button">×</button></div><div id="faceplate-screen"></div></div>
        <div id="status"></div>
        <script>
        {{GetJavaScript()}}
        </script>
        </body>
        </html>
        """;

    /// <summary>
    /// Screens scale by transform from the top-left origin, so fit() maps design pixels from the
    /// corner, while node x and y become absolute left and top. The .bad class colours only the
    /// span label, which show() toggles. The [hidden] rule is needed because #login's display:flex
    /// would otherwise override the hidden attribute. Login sits at z-index 1000, above the
    /// faceplate at 900.
    /// </summary>
    public string GetStyleSheet() =>
        """
        html, body { margin: 0; height: 100%; background: #0B1118; color: #EEF1F8; font-family: "Segoe UI", sans-serif; overflow: hidden; }
        #viewport { position: absolute; inset: 0; }
        #screen, #faceplate-screen { position: relative; transform-origin: 0 0; overflow: hidden; }
        .node { position: absolute; box-sizing: border-box; display: flex; align-items: center; justify-content: center; text-align: center; overflow: hidden; padding: 0; font: inherit; color: inherit; }
        .node img { position: absolute; inset: 0; width: 100%; height: 100%; object-fit: contain; }
        .node span { position: relative; white-space: pre-wrap; }
        button.node { cursor: pointer; }
        button.node:disabled { cursor: default; opacity: 0.55; }
        .node.bad span { color: #F06A6A; }
        #login { position: absolute; top: 40%; left: 50%; transform: translate(-50%, -50%); display: flex; flex-direction: column; gap: 8px; padding: 16px; background: #15212A; border: 1px solid #3D4A5D; z-index: 1000; }
        #login[hidden], #faceplate[hidden] { display: none; }
        #faceplate { position: absolute; top: 10%; left: 10%; background: #15212A; border: 1px solid #3D4A5D; z-index: 900; }
        #faceplate .bar { display: flex; justify-content: space-between; padding: 4px 8px; background: #263A5B; }
        #status { position: absolute; bottom: 0; left: 0; padding: 2px 8px; font-size: 12px; color: #F06A6A; z-index: 1000; }
        """;

    /// <summary>
    /// api() copies the CSRF cookie into a header, opens the login form and throws on 401, and
    /// returns null for an empty body. render() clears its root and prunes disconnected elements
    /// from bound, keyed by binding id. Streamed values are cached in values, so a newly drawn
    /// element shows the latest value at once. show() treats quality names Uncertain/Bad and
    /// numbers 2/3 as bad. WriteTag sends the inverse of the cached value: true, 1, 'true' or
    /// 'True' sends false, and anything else, including no value, sends true. Only the main screen
    /// is scaled.
    /// </summary>
    public string GetJavaScript() =>
        """
        (() => {
          'use strict';
          const editor = document.body.dataset.editor === 'true';
          const screenRoot = document.getElementById('screen');
          const faceplateRoot = document.getElementById('faceplate-screen');
          const status = document.getElementById('status');
          const login = document.getElementById('login');
          const values = {};
          const bound = new Map();
          let screenId = null;

          async function api(path, options) {
            // A signed-in mutation carries the session's CSRF token, which the runtime puts in a readable cookie.
            const csrf = (document.cookie.match(/(?:^|;\s*)draretor\.csrf=([^;]*)/) || [])[1];
            const headers = { 'Content-Type': 'application/json' };
            if (csrf) headers['X-DrareTor-CSRF'] = decodeURIComponent(csrf);
            const response = await fetch(path, Object.assign({ credentials: 'same-origin', headers }, options));
            if (response.status === 401) { login.hidden = false; throw new Error('Sign in to continue.'); }
            const text = await response.text();
            if (!response.ok) throw new Error(path + ': ' + response.status + ' ' + text);
            return text ? JSON.parse(text) : null;
          }

          function report(error) { status.textContent = error && error.message ? error.message : String(error); }

          login.addEventListener('submit', async event => {
            event.preventDefault();
            const response = await fetch('/api/auth/login', { method: 'POST', credentials: 'same-origin', headers: { 'Content-Type': 'application/json' },
              body: JSON.stringify({ userName: login.user.value, password: login.password.value }) });
            if (!response.ok) { report('Sign-in failed.'); return; }
            login.hidden = true;
            status.textContent = '';
            start().catch(report);
          });

          function background(scene) {
            return scene.gradientStart && scene.gradientEnd
              ? 'linear-gradient(' + scene.gradientAngle + 'deg, ' + scene.gradientStart + ', ' + scene.gradientEnd + ')'
              : scene.backgroundColor;
          }

          function fit() {
            const width = Number(screenRoot.dataset.width) || 1, height = Number(screenRoot.dataset.height) || 1;
            const scale = Math.min(window.innerWidth / width, window.innerHeight / height);
            screenRoot.style.transform = 'scale(' + scale + ')';
          }

          function render(scene, root) {
            root = root || screenRoot;
            root.replaceChildren();
            for (const [key, list] of bound) bound.set(key, list.filter(element => element.isConnected));
            root.dataset.width = scene.designWidth;
            root.dataset.height = scene.designHeight;
            Object.assign(root.style, { width: scene.designWidth + 'px', height: scene.designHeight + 'px', background: background(scene) });
            if (scene.borderWidth) root.style.border = scene.borderWidth + 'px solid ' + scene.borderColor;
            for (const node of scene.nodes) {
              const p = node.properties || {};
              if (p.visible === false) continue;
              const element = document.createElement(node.kind === 'Button' ? 'button' : 'div');
              element.className = 'node kind-' + node.kind;
              element.dataset.id = node.id;
              Object.assign(element.style, {
                left: node.x + 'px', top: node.y + 'px', width: node.width + 'px', height: node.height + 'px', zIndex: node.zIndex,
                background: node.fill || 'transparent', color: p.textColor || '', opacity: p.opacity == null ? 1 : p.opacity,
                fontSize: p.fontSize ? p.fontSize + 'px' : '', fontWeight: p.fontBold ? 'bold' : '',
                borderRadius: node.kind === 'Circle' ? '50%' : (p.cornerRadius || 0) + 'px',
                border: node.stroke ? (p.strokeWidth == null ? 1 : p.strokeWidth) + 'px solid ' + node.stroke : 'none'
              });
              if (p.rotation) element.style.transform = 'rotate(' + p.rotation + 'deg)';
              if (node.assetSource) { const image = document.createElement('img'); image.src = node.assetSource; element.append(image); }
              element.label = document.createElement('span');
              element.append(element.label);
              element.node = node;
              show(element, node.displayValue, node.quality);
              if (node.binding) {
                if (!bound.has(node.binding)) bound.set(node.binding, []);
                bound.get(node.binding).push(element);
                const live = values[node.binding];
                if (live) show(element, live.displayValue != null ? live.displayValue : live.value, live.quality);
              }
              if (p.enabled === false) element.disabled = true;
              else if (!editor && (node.kind === 'Button' || (node.eventHandlers || []).length)) element.addEventListener('click', () => act(node, root).catch(report));
              root.append(element);
            }
            if (root === screenRoot) fit();
          }

          function show(element, value, quality) {
            const node = element.node;
            if (!node.binding) { element.label.textContent = node.text || ''; return; }
            const shown = value == null || value === '' ? '' : String(value) + (node.unit ? ' ' + node.unit : '');
            element.label.textContent = node.text && node.kind !== 'Text' ? node.text + (shown ? ' ' + shown : '') : shown;
            // Quality arrives by name in a scene and by number (Unknown, Good, Uncertain, Bad) on the value stream.
            element.classList.toggle('bad', quality === 'Uncertain' || quality === 'Bad' || quality === 2 || quality === 3);
          }

          function toggled(tag) {
            const current = values[tag];
            return !(current && (current.value === true || current.value === 1 || current.value === 'true' || current.value === 'True'));
          }

          async function act(node, root) {
            const type = (node.properties || {}).actionType;
            const scene = root === faceplateRoot ? faceplateRoot.dataset.scene : screenId;
            if (type === 'NavigateScreen' && node.actionTarget) return open(node.actionTarget);
            if (type === 'OpenFaceplate' && node.actionTarget) return openFaceplate(node.actionTarget);
            if (type === 'WriteTag') {
              const tag = (node.properties || {}).command || node.actionTarget;
              if (tag) await api('/api/commands/' + encodeURIComponent(tag), { method: 'POST', body: JSON.stringify({ value: toggled(tag) }) });
            }
            if ((node.eventHandlers || []).length) {
              await api('/api/actions/execute', { method: 'POST', body: JSON.stringify({ screenId: scene, nodeId: node.id, eventId: 'Click' }) });
            }
          }

          async function open(id) {
            const scene = await api('/api/screens/' + encodeURIComponent(id));
            screenId = id;
            render(scene);
          }

          async function openFaceplate(id) {
            const scene = await api('/api/faceplates/' + encodeURIComponent(id));
            faceplateRoot.dataset.scene = id;
            document.getElementById('faceplate-title').textContent = scene.name;
            document.getElementById('faceplate').hidden = false;
            render(scene, faceplateRoot);
          }

          document.getElementById('faceplate-close').addEventListener('click', () => { document.getElementById('faceplate').hidden = true; faceplateRoot.replaceChildren(); });

          function follow() {
            const stream = new EventSource('/api/online/values/stream');
            stream.onmessage = event => {
              const value = JSON.parse(event.data);
              values[value.id] = value;
              for (const element of bound.get(value.id) || []) show(element, value.displayValue != null ? value.displayValue : value.value, value.quality);
            };
            stream.onerror = () => { status.textContent = 'Value stream interrupted; reconnecting…'; };
            stream.onopen = () => { status.textContent = ''; };
          }

          async function start() {
            const manifest = await api('/api/manifest');
            document.title = manifest.projectName;
            await open(manifest.defaultScreenId);
            follow();
          }

          window.addEventListener('resize', fit);
          window.draretor = { render: scene => render(scene) };
          if (!editor) start().catch(report);
        })();
        """;
}
