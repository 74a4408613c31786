/*
 * Renders one component definition to a PNG for an agent tool call without changing the project.
 * The method checks its arguments, resolves the live or draft view, and builds a throwaway screen
 * holding a single instance of the component. It then applies parameter overrides and sample slot
 * values, projects the screen to a render scene and passes that scene to the preview service.
 * Render errors and oversized images come back as tool failures, and success returns metadata with
 * the PNG attached.
 */
using System.Linq;
using System.Threading;
using DrareTor.Agent.Contracts;
using DrareTor.ProjectModel;
using DrareTor.Rendering.Core;
using DrareTor.Studio.Services.Preview;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Bridges provider-neutral agent tools to Studio's project mutation service.
/// </summary>
public sealed partial class ProjectAgentToolService : IProjectAgentToolService
{
    private async Task<ProjectAgentToolResult> RenderComponentPreviewAsync(RenderComponentPreviewRequest request, AgentSession session, CancellationToken cancellationToken)
    {
        // 8 * 1024 * 1024 is 8,388,608 bytes, checked only after rendering finishes.
        const int maxPngBytes = 8 * 1024 * 1024;

        if (string.IsNullOrWhiteSpace(request.ComponentId))
            return ProjectAgentToolResult.Fail("invalid_arguments", "The 'componentId' argument is required.");
        if (_preview is null)
            return ProjectAgentToolResult.Fail("preview_unavailable", "This Studio host cannot render previews.");

        // A null view means "draft", and " Live " normalises to "live".
        var view = (request.View ?? "draft").Trim().ToLowerInvariant();
        if (view is not ("live" or "draft"))
            return ProjectAgentToolResult.Fail("invalid_arguments", $"view must be 'live' or 'draft', not '{request.View}'.");
        // TryResolveView supplies the project, view name and source; its failure result is
        // returned unchanged.
        if (!TryResolveView(session, view, out var project, out var viewName, out var viewSource, out var failure))
            return failure;

        var definition = IndustrialComponentLibrary.Find(project, request.ComponentId);
        if (definition is null)
        {
            return ProjectAgentToolResult.Fail("unknown_component", $"Component '{request.ComponentId}' does not exist in the {(viewName == "draft" ? "draft" : "project")}.");
        }

        // The screen takes the definition's viewbox size, so the instance is drawn in its own
        // coordinate space.
        var screen = new ScreenDefinition($"preview_{definition.Id}", definition.Name, definition.ViewBoxWidth, definition.ViewBoxHeight)
        {
            GridSize = 1d,
            BackgroundColor = "transparent"
        };
        // Clearing the nodes makes the added instance the first node, which the cast at index 0
        // below depends on.
        screen.Nodes.Clear();
        var descriptor = IndustrialComponentLibrary.Describe(definition.Id);
        // The descriptor's recommended size is used when present; otherwise the node falls back to
        // the viewbox size.
        screen.Nodes.Add(new ComponentInstanceNode($"{definition.Id}_preview")
        {
            DefinitionId = definition.Id,
            DefinitionVersion = definition.Revision,
            X = 0d,
            Y = 0d,
            Width = descriptor?.RecommendedWidth ?? definition.ViewBoxWidth,
            Height = descriptor?.RecommendedHeight ?? definition.ViewBoxHeight
        });
        var instance = (ComponentInstanceNode)screen.Nodes[0];

        var appliedParameters = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each override is stored under the name the definition uses, as returned by Find, rather
        // than the caller's key. The first unknown key fails the whole call and lists the valid
        // parameter names.
        foreach (var pair in request.Parameters ?? new Dictionary<string, string>(StringComparer.Ordinal))
        {
            var parameter = ComponentParameterSemantics.Find(definition, pair.Key);
            if (parameter is null)
            {
                return ProjectAgentToolResult.Fail("invalid_arguments", $"Component '{definition.Id}' has no parameter '{pair.Key}'. Parameters: {string.Join(", ", definition.Parameters.Select(item => item.Name))}.");
            }
            instance.Overrides[parameter.Name] = pair.Value;
            appliedParameters[parameter.Name] = pair.Value;
        }

        var tagValues = new Dictionary<string, RenderTagValue>(StringComparer.Ordinal);
        var appliedValues = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only bindable parameters are accepted as slots. Each slot is bound to a tag of the same
        // name, and tagValues feeds that tag with "Good" quality, so the slot shows the sample
        // value without any real tag read.
        foreach (var pair in request.Values ?? new Dictionary<string, string>(StringComparer.Ordinal))
        {
            var slot = ComponentParameterSemantics.Find(definition, pair.Key);
            if (slot is null || !ComponentParameterSemantics.IsBindable(slot))
            {
                return ProjectAgentToolResult.Fail("invalid_arguments", $"Component '{definition.Id}' has no slot '{pair.Key}'. Slots: {string.Join(", ", definition.Parameters.Where(ComponentParameterSemantics.IsBindable).Select(item => item.Name))}.");
            }
            instance.ParameterBindings[slot.Name] = slot.Name;
            tagValues[slot.Name] = new RenderTagValue(pair.Value, "Good", pair.Value);
            appliedValues[slot.Name] = pair.Value;
        }

        // The component map comes from the resolved view's project, so the projector uses the
        // definitions from that view.
        var scene = new RenderSceneProjector().Project(screen, tagValues, IndustrialComponentLibrary.ComponentMap(project), null, null, null);

        ScreenPreviewImage image;
        try
        {
            // A missing width or height is passed to the preview service as 0.
            image = await _preview.RenderAsync(new ScreenPreviewRequest(scene, request.Width ?? 0, request.Height ?? 0), cancellationToken);
        }
        catch (ScreenPreviewException exception)
        {
            // Only ScreenPreviewException becomes a tool failure; any other exception propagates
            // to the caller.
            return ProjectAgentToolResult.Fail("preview_failed", $"The preview could not be produced during '{exception.Stage}': {exception.Message}");
        }

        // For example, a 9,000,000-byte PNG exceeds 8,388,608 bytes and is rejected with
        // preview_too_large.
        if (image.Png.Length > maxPngBytes)
        {
            return ProjectAgentToolResult.Fail("preview_too_large", $"The preview is {image.Png.Length} bytes, over the {maxPngBytes} byte limit. " + "Ask for a smaller width and height.");
        }

        // Changed is false because only the throwaway screen was built. The applied parameters and
        // values are echoed back under the definition's names.
        return ProjectAgentToolResult.Ok(new
        {
            ComponentId = definition.Id,
            Name = definition.Name,
            View = viewName,
            ViewSource = viewSource,
            RevisionToken = _commands.RevisionToken,
            Revision = definition.Revision,
            PixelWidth = image.PixelWidth,
            PixelHeight = image.PixelHeight,
            PngBytes = image.Png.Length,
            NodeCount = scene.Nodes.Count,
            Parameters = appliedParameters.Select(item => new { Name = item.Key, Value = item.Value }).ToArray(),
            Values = appliedValues.Select(item => new { Name = item.Key, Value = item.Value }).ToArray(),
            Scope = "project",
            Changed = false,
            Diagnostics = image.Diagnostics,
            Note = "This is the component as a screen would draw it, with the parameters and sample values that were given. Nothing was placed in the project and no tag was read."
        }).WithImage("image/png", image.Png);
    }
}
