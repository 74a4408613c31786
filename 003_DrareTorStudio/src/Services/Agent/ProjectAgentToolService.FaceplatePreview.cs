/*
 * Renders a faceplate into a PNG for an agent tool call without placing, reading or executing
 * anything. The request is validated in a fixed order. Then the project view is resolved, the
 * faceplate is found and, optionally, a component instance is located. The presenting component's
 * resolved links, plus any declared sample values, feed RenderSceneProjector, and its scene goes
 * to the preview service. The reply carries the image, the samples applied, the ones ignored and a
 * summary of the face's script handlers.
 */
using System.Text.Json;
using DrareTor.Agent.Contracts;
using DrareTor.ProjectModel;
using DrareTor.Rendering.Core;
using DrareTor.Studio.Services.Preview;

namespace DrareTor.Studio.Services.Agent;

public sealed partial class ProjectAgentToolService : IProjectAgentToolService
{
    /// <summary>
    /// Each failure returns a coded Fail result rather than throwing. The exception is a
    /// preview-service error other than ScreenPreviewException, which propagates to the caller.
    /// </summary>
    private async Task<ProjectAgentToolResult> RenderFaceplatePreviewAsync(
        RenderFaceplatePreviewRequest request,
        AgentSession session,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.FaceplateId))
        {
            return ProjectAgentToolResult.Fail("invalid_arguments", "The 'faceplateId' argument is required.");
        }
        if (_preview == null)
        {
            return ProjectAgentToolResult.Fail("preview_unavailable", "This Studio host cannot render previews.");
        }

        // A missing view defaults to draft. Trimming and lower-casing make ' Live' acceptable as
        // 'live', while the error message echoes the raw value.
        var view = (request.View ?? "draft").Trim().ToLowerInvariant();
        if (view != "live" && view != "draft")
        {
            return ProjectAgentToolResult.Fail(
                "invalid_arguments", $"view must be 'live' or 'draft', not '{request.View}'.");
        }
        // TryResolveView supplies its own failure result, which is returned unchanged.
        if (!TryResolveView(session, view, out var project, out var resolvedView, out var filePath, out var resolveProblem))
        {
            return resolveProblem;
        }

        var faceplate = project.FindFaceplate(request.FaceplateId);
        if (faceplate == null)
        {
            var id = "unknown_faceplate";
            return ProjectAgentToolResult.Fail(
                id, $"Faceplate '{request.FaceplateId}' does not exist in the {(resolvedView == "draft" ? "draft" : "project")}.");
        }

        // The presenting component names the HMI objects the face needs; an
        // instance lets the author see the object his picture actually binds to.
        ComponentInstanceNode? instance = null;
        // Without an instance, the first component that presents this faceplate, if any, supplies
        // the context members. With no such component, the face renders with no links and every
        // sample is ignored.
        var component = FaceplateContextSemantics.AssociatedComponents(project, faceplate.Id).FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(request.ComponentInstanceId))
        {
            // The screen id is passed to narrow the search. When it is blank, the error message
            // says nothing about a screen.
            var located = FindInstance(project, request.ComponentInstanceId!, request.ScreenId);
            if (located == null)
            {
                return ProjectAgentToolResult.Fail(
                    "unknown_instance",
                    $"No component instance '{request.ComponentInstanceId}' exists in the " +
                    $"{(resolvedView == "draft" ? "draft" : "project")}" +
                    (string.IsNullOrWhiteSpace(request.ScreenId) ? "." : $" on screen '{request.ScreenId}'."));
            }

            instance = located.Value.Item1;
            component = FindComponent(project, instance.DefinitionId);
            if (component == null)
            {
                return ProjectAgentToolResult.Fail(
                    "unknown_component",
                    $"Instance '{instance.Id}' references missing component '{instance.DefinitionId}'.");
            }
            // The instance must present exactly this faceplate, compared ordinally, so a face is
            // never previewed against another face's bindings.
            if (!string.Equals(component.FaceplateId, faceplate.Id, StringComparison.Ordinal))
            {
                return ProjectAgentToolResult.Fail(
                    "invalid_arguments",
                    $"Component '{component.Id}' does not present faceplate '{faceplate.Id}'. It presents " +
                    $"'{component.FaceplateId ?? "none"}'.");
            }
        }

        // With a component but no instance, a throwaway instance with id 'preview' and the
        // component as its definition lets Resolve produce the component's default links. The copy
        // is case-insensitive, so a sample overwrites a matching link key regardless of case.
        var links = component == null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(
                FaceplateContextSemantics.Resolve(component, instance ?? new ComponentInstanceNode("preview")
                {
                    DefinitionId = component.Id
                }),
                StringComparer.OrdinalIgnoreCase);

        var samples = new Dictionary<string, RenderTagValue>(StringComparer.Ordinal);
        var contextValues = new Dictionary<string, string>(StringComparer.Ordinal);
        var ignored = new List<string>();
        // A null ContextValues behaves as no samples.
        foreach (var sample in request.ContextValues ?? new Dictionary<string, string>(StringComparer.Ordinal))
        {
            // A sample the presenting component does not declare is reported
            // as ignored rather than applied to whatever HMI object happens to
            // carry its name.
            var member = component == null ? null : FaceplateContextSemantics.Find(component, sample.Key);
            if (member == null)
            {
                ignored.Add(sample.Key);
                continue;
            }

            // Linking the member to its own name replaces the resolved HMI binding, so the
            // projector reads the sample under that name instead. For example, a sample for member
            // Level with value 42 yields links[Level]=Level and a Good-quality tag value of 42.
            links[member.Name] = member.Name;
            samples[member.Name] = new RenderTagValue(sample.Value, "Good", sample.Value);
            contextValues[member.Name] = sample.Value;
        }

        // The runtime faceplate context is built only for a located instance, and its screen id
        // falls back to empty.
        var projector = new RenderSceneProjector();
        var scene = projector.Project(
            FaceplateSurface(faceplate),
            samples,
            IndustrialComponentLibrary.ComponentMap(project),
            null,
            links,
            instance == null
                ? null
                : new RenderFaceplateContext(
                    faceplate.Id,
                    request.ScreenId ?? string.Empty,
                    instance.Id,
                    component?.Id ?? string.Empty,
                    string.Empty));

        ScreenPreviewImage image;
        try
        {
            // A missing width or height is passed as 0, leaving its handling to the preview
            // service.
            image = await _preview.RenderAsync(
                new ScreenPreviewRequest(scene, request.Width ?? 0, request.Height ?? 0),
                cancellationToken);
        }
        catch (ScreenPreviewException failure)
        {
            return ProjectAgentToolResult.Fail(
                "preview_failed", $"The preview could not be produced during '{failure.Stage}': {failure.Message}");
        }
        // 8388608 bytes is 8 MiB, and a larger PNG is refused rather than returned.
        const int maxPreviewBytes = 8388608;
        if (image.Png.Length > maxPreviewBytes)
        {
            return ProjectAgentToolResult.Fail(
                "preview_too_large",
                $"The preview is {image.Png.Length} bytes, over the {maxPreviewBytes} byte limit. " +
                "Ask for a smaller width and height.");
        }

        // No automation runs and no event handler executes: a picture is a
        // picture. The author sees which controls the face declares handlers
        // for, so a script that would run when it was pressed is not mistaken
        // for the face itself.
        var actionSummaries = faceplate.Nodes
            .SelectMany(node => node.EventHandlers)
            .SelectMany(handler => handler.Groups
                .SelectMany(group => group.Actions)
                .Select(action => new
                {
                    Event = handler.EventType.ToString(),
                    Disabled = (bool?)(action.Enabled ? null : true)
                }))
            .ToArray();

        // The scriptHandlers list has one entry per action across all handlers of all nodes, with
        // Disabled null for enabled actions and true for disabled ones. screenId is echoed only
        // when an instance was located, and executed reads 'test' for sample-only previews.
        // Ignored sample names are sorted ordinally for stable output.
        return ProjectAgentToolResult
            .Ok(new
            {
                faceplateId = faceplate.Id,
                faceplateName = faceplate.Name,
                view = resolvedView,
                filePath,
                revisionToken = _commands.RevisionToken,
                instanceId = instance?.Id,
                screenId = instance == null ? null : request.ScreenId,
                componentId = component?.Id,
                imageWidth = image.PixelWidth,
                imageHeight = image.PixelHeight,
                pngBytes = image.Png.Length,
                sceneNodeCount = scene.Nodes.Count,
                samples = contextValues.Select(item => new { name = item.Key, value = item.Value }).ToArray(),
                ignoredSamples = ignored.OrderBy(name => name, StringComparer.Ordinal).ToArray(),
                scriptHandlers = actionSummaries,
                executed = instance == null ? "test" : "project",
                libraryNeeded = false,
                warnings = image.Diagnostics,
                nextStep = "This is the faceplate as a Runtime would draw it for the instance named, or with " +
                           "the sample values given. Nothing was placed, no tag was read and nothing was " +
                           "executed: a press in a picture is not an operator action."
            })
            .WithImage("image/png", image.Png);
    }
}
