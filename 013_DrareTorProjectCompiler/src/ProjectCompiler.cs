/*
 * Compiles a project directory into a runtime package. It loads the workspace and runs checks in a
 * fixed order, and the first failing check returns a BUILD diagnostic before anything is written.
 * It then projects each screen, each faceplate and each faceplate opened from a placed component
 * into serialized scenes, and adds tags, HMI variables, viewer files, assets and navigation menus
 * to one content map keyed by package path. The manifest and content are written to the
 * destination and read back. Every collection is ordered by ordinal id, so output order does not
 * depend on the order items appear in the project.
 */
using DrareTor.ProjectModel;
using DrareTor.ProjectPackaging;
using DrareTor.ProjectSystem;
using DrareTor.Rendering.Core;

namespace DrareTor.ProjectCompiler;

public sealed class ProjectCompiler
{
    /// <summary>
    /// Collaborators for loading, scene projection, viewer resource generation and package writing,
    /// set once in the constructor.
    /// </summary>
    private readonly ProjectDirectoryService _projects;
    private readonly RenderSceneProjector _projector;
    private readonly RendererDocumentBuilder _documents;
    private readonly RuntimePackageWriter _packages;

    /// <summary>
    /// Each null argument is replaced by a fresh default instance, so a caller can substitute only
    /// the services it needs, such as a projector, and leave the rest as they are.
    /// </summary>
    public ProjectCompiler(
        ProjectDirectoryService? projects = null,
        RenderSceneProjector? projector = null,
        RendererDocumentBuilder? documents = null,
        RuntimePackageWriter? packages = null)
    {
        _projects = projects ?? new ProjectDirectoryService();
        _projector = projector ?? new RenderSceneProjector();
        _documents = documents ?? new RendererDocumentBuilder();
        _packages = packages ?? new RuntimePackageWriter();
    }

    /// <summary>
    /// On success the result carries the full package path and the manifest read back from disk; on
    /// failure both are null and only diagnostics are set. Every check returns before the write, so
    /// a failed check writes no package.
    /// </summary>
    public async Task<ProjectCompileResult> CompileAsync(
        string sourcePath,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        // The token flows into loading, asset reads, the write and the read-back.
        ProjectLoadResult load = await _projects.LoadAsync(sourcePath, cancellationToken);
        if (!load.IsSuccess)
        {
            // Load diagnostics are passed through unchanged rather than wrapped in a BUILD code.
            return new ProjectCompileResult(null, null, load.Diagnostics);
        }

        // The null-forgiving access relies on a successful load always carrying a workspace.
        ProjectWorkspace workspace = load.Value!;
        MetaProject project = workspace.Project;
        // An empty screen list fails here, before the default screen lookup, so BUILD002 never
        // reports a project that has no screens at all.
        if (project.Screens.Count == 0)
        {
            return ProjectCompileResult.Failure("BUILD001", "The project must contain at least one screen.");
        }

        ScreenDefinition? defaultScreen = project.FindScreen(project.DefaultScreenId);
        if (defaultScreen is null)
        {
            return ProjectCompileResult.Failure(
                "BUILD002",
                $"Default screen '{project.DefaultScreenId}' does not exist.");
        }

        // Template and Common screens cannot be the start screen; any other kind passes.
        if (defaultScreen.Kind is ScreenKind.Template or ScreenKind.Common)
        {
            return ProjectCompileResult.Failure(
                "BUILD003",
                $"Default screen '{defaultScreen.Name}' must be a standard screen.");
        }

        // The common screen is optional: a blank or whitespace id skips the check, while a set id
        // must name an existing screen whose kind is Common.
        if (!string.IsNullOrWhiteSpace(project.CommonScreenId))
        {
            ScreenDefinition? common = project.FindScreen(project.CommonScreenId);
            if (common is null || common.Kind != ScreenKind.Common)
            {
                return ProjectCompileResult.Failure(
                    "BUILD004",
                    $"Common screen '{project.CommonScreenId}' does not exist or is not marked as Common.");
            }
        }

        // The default menu is likewise optional, but only its existence is checked.
        if (!string.IsNullOrWhiteSpace(project.DefaultNavigationMenuId)
            && project.FindNavigationMenu(project.DefaultNavigationMenuId) is null)
        {
            return ProjectCompileResult.Failure(
                "BUILD005",
                $"Default navigation menu '{project.DefaultNavigationMenuId}' does not exist.");
        }

        // Start from the built-in library for the project's style, then add the project's
        // own components and faceplates, which must not share an id.
        var components = new Dictionary<string, ComponentDefinition>(StringComparer.Ordinal);
        // Library entries are stored with the indexer, so a later library entry with an existing
        // id replaces the earlier one without error.
        foreach (ComponentDefinition component in IndustrialComponentLibrary.Definitions(project.Style))
        {
            components[component.Id] = component;
        }
        foreach (ComponentDefinition component in project.Components.Concat(project.Faceplates))
        {
            // TryAdd fails when the id is already present, whether it came from the library or
            // from an earlier project component or faceplate, and the first such clash ends the
            // build.
            if (!components.TryAdd(component.Id, component))
            {
                return ProjectCompileResult.Failure(
                    "BUILD006",
                    $"Id '{component.Id}' is used by both a component and a faceplate.");
            }
        }

        // Maps each asset id to its served URL with the id percent-escaped, e.g. id "pump icon"
        // gives "/api/assets/pump%20icon". ToDictionary throws if two assets share an id.
        Dictionary<string, string> assetUrls = project.Assets.ToDictionary(
            asset => asset.Id,
            asset => "/api/assets/" + Uri.EscapeDataString(asset.Id),
            StringComparer.Ordinal);

        // A component built out of itself cannot be expanded. Reject it at compile time,
        // with the offending cycle.
        foreach (ComponentDefinition component in project.Components.Concat(project.Faceplates).OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            // Components are visited in ordinal id order, so when several are faulty the one
            // reported is the lowest id. A result with fewer than two entries is not treated as a
            // cycle.
            IReadOnlyList<string> cycle = ComponentGraph.FindCycle(project, component.Id);
            if (cycle is not null && cycle.Count > 1)
            {
                return ProjectCompileResult.Failure(
                    "BUILD008",
                    $"Component '{component.Id}' contains itself: {string.Join(" → ", cycle)}. A reusable component " +
                    "cannot be built out of itself, directly or through another component.");
            }

            // A dangling reference must not reach the viewer. Refuse the build and name
            // the components that are missing.
            string[] missing = component.Nodes
                .OfType<ComponentInstanceNode>()
                .Select(instance => instance.DefinitionId)
                .Where(id => !string.IsNullOrWhiteSpace(id) && !components.ContainsKey(id))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToArray();
            // Only instance nodes directly in the component's node list are checked, and blank
            // definition ids are ignored. The missing ids are de-duplicated and sorted, so each
            // one is named once.
            if (missing.Length > 0)
            {
                return ProjectCompileResult.Failure(
                    "BUILD009",
                    $"Component '{component.Id}' is built out of component(s) this project does not provide: " +
                    $"{string.Join(", ", missing)}. Add them or remove the instances.");
            }
        }

        // Check every process connection each screen makes, and refuse the build with one
        // diagnostic for each connection that does not resolve.
        foreach (ScreenDefinition screen in project.Screens.OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            // Screens are checked in id order. The first screen with any failed check stops the
            // build with one Error diagnostic per failed check, each keeping that check's own
            // code; later screens are not checked.
            ProcessConnectionCheck[] severed = ProcessConnectionResolver.Validate(project, screen)
                .Where(check => !check.Ok)
                .ToArray();
            if (severed.Length > 0)
            {
                return new ProjectCompileResult(null, null, severed
                    .Select(check => new ProjectFileDiagnostic(
                        check.Code, DiagnosticSeverity.Error, check.Message))
                    .ToArray());
            }
        }

        // Every context reference in a faceplate must resolve against a component that
        // presents it, and a command must be raised while a value must be bound.
        foreach (FaceplateDefinition faceplate in project.Faceplates.OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            // Only the first problem is described in words, and the total count is appended. For
            // example, three problems give "(3 unresolved reference(s))".
            IReadOnlyList<FaceplateContextProblem> problems = FaceplateContextSemantics.Problems(project, faceplate);
            if (problems.Count != 0)
            {
                FaceplateContextProblem first = problems[0];
                // NoAssociation and MemberNotFound have their own messages. Any other issue is
                // reported as a misuse, phrased as a command used as a value when the issue is
                // CommandUsedAsValue and as a value raised as a command otherwise.
                string reason = first.Issue switch
                {
                    FaceplateContextSemantics.FaceplateContextIssue.NoAssociation =>
                        $"refers to '{first.Reference.Expression}' but no component presents it. Set FaceplateId on " +
                        "the component whose interface it shows.",
                    FaceplateContextSemantics.FaceplateContextIssue.MemberNotFound =>
                        $"refers to '{first.Reference.Expression}' at '{first.Reference.NodeId}' {first.Reference.Property}, but component '{first.Component.Id}' " +
                        $"publishes no member '{first.Reference.Member}'. It publishes: {FaceplateContextSemantics.Describe(FaceplateContextSemantics.Members(first.Component))}.",
                    _ =>
                        $"uses '{first.Reference.Expression}' at '{first.Reference.NodeId}' {first.Reference.Property} wrongly: it is a " +
                        (first.Issue == FaceplateContextSemantics.FaceplateContextIssue.CommandUsedAsValue
                            ? "command, and a command is raised by an action of type InvokeComponentCommand."
                            : "value, and a value is shown by a binding, not raised as a command."),
                };
                return ProjectCompileResult.Failure(
                    "BUILD010",
                    $"Faceplate '{faceplate.Id}' {reason} ({problems.Count} unresolved reference(s)).");
            }
        }

        // Emission starts here. From this point only asset packaging (BUILD011) and the read-back
        // (BUILD007) can still fail.
        var screenDescriptors = new List<RuntimeScreenDescriptor>();
        // SortedDictionary keeps package entries ordered by path, and Add throws if two entries
        // map to the same path.
        var content = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        var instanceVariables = new List<HmiVariableDefinition>();
        foreach (ScreenDefinition screen in project.Screens.OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            // For example, screen "main" is stored at "screens/main.scene.json", and that path is
            // recorded in its descriptor.
            string relative = $"screens/{screen.Id}.scene.json";
            // Every scene is projected with the merged component map, so library, project
            // component and faceplate definitions all resolve, and with the asset URL map.
            RenderScene scene = _projector.Project(screen, componentLibrary: components, assetUrls: assetUrls);
            content.Add(relative, System.Text.Encoding.UTF8.GetBytes(RenderSceneJson.Serialize(scene)));
            // The descriptor keeps the screen's own kind, unlike the faceplate descriptors below,
            // which are always Standard.
            screenDescriptors.Add(new RuntimeScreenDescriptor(screen.Id, screen.Name, relative, screen.Kind));
        }

        var faceplateDescriptors = new List<RuntimeScreenDescriptor>();
        foreach (FaceplateDefinition faceplate in project.Faceplates.OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            // A faceplate is wrapped in a screen the size of its view box. A transparent faceplate
            // gets the background "transparent" and no gradient endpoints, while the angle, border
            // and corner values are copied either way.
            var screen = new ScreenDefinition(faceplate.Id, faceplate.Name, faceplate.ViewBoxWidth, faceplate.ViewBoxHeight)
            {
                BackgroundColor = faceplate.IsBackgroundTransparent ? "transparent" : faceplate.BackgroundColor,
                GradientStart = faceplate.IsBackgroundTransparent ? null : faceplate.GradientStart,
                GradientEnd = faceplate.IsBackgroundTransparent ? null : faceplate.GradientEnd,
                GradientAngle = faceplate.GradientAngle,
                BorderColor = faceplate.BorderColor,
                BorderWidth = faceplate.BorderWidth,
                CornerRadius = faceplate.CornerRadius,
                GridSize = 1,
            };
            // The faceplate's own node objects are added to the wrapper screen, not copies of
            // them.
            foreach (SceneNode node in faceplate.Nodes)
            {
                screen.Nodes.Add(node);
            }

            string relative = $"faceplates/{faceplate.Id}.scene.json";
            content.Add(relative, System.Text.Encoding.UTF8.GetBytes(
                RenderSceneJson.Serialize(_projector.Project(screen, componentLibrary: components, assetUrls: assetUrls))));
            faceplateDescriptors.Add(new RuntimeScreenDescriptor(faceplate.Id, faceplate.Name, relative, ScreenKind.Standard));
        }

        // For every component instance placed directly on a screen, a dedicated faceplate scene is
        // generated when the instance's definition names a faceplate that exists. Instances with
        // an unknown definition, a blank FaceplateId or an unresolved faceplate are skipped
        // without a diagnostic.
        foreach (ScreenDefinition screen in project.Screens.OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            foreach (ComponentInstanceNode instance in screen.Nodes
                .OfType<ComponentInstanceNode>()
                .OrderBy(item => item.Id, StringComparer.Ordinal))
            {
                if (!components.TryGetValue(instance.DefinitionId, out ComponentDefinition? definition)
                    || string.IsNullOrWhiteSpace(definition.FaceplateId))
                {
                    continue;
                }

                FaceplateDefinition? faceplate = project.FindFaceplate(definition.FaceplateId);
                if (faceplate is null)
                {
                    continue;
                }

                // Unique per placement, e.g. faceplate "valveFp", screen "main" and instance "v1"
                // give "valveFp__main__v1". The same id names the scene file and scopes the
                // variables below.
                string generatedId = $"{faceplate.Id}__{screen.Id}__{instance.Id}";
                var faceplateScreen = new ScreenDefinition(generatedId, $"{faceplate.Name} — {instance.Id}", faceplate.ViewBoxWidth, faceplate.ViewBoxHeight)
                {
                    BackgroundColor = faceplate.IsBackgroundTransparent ? "transparent" : faceplate.BackgroundColor,
                    GradientStart = faceplate.IsBackgroundTransparent ? null : faceplate.GradientStart,
                    GradientEnd = faceplate.IsBackgroundTransparent ? null : faceplate.GradientEnd,
                    GradientAngle = faceplate.GradientAngle,
                    BorderColor = faceplate.BorderColor,
                    BorderWidth = faceplate.BorderWidth,
                    CornerRadius = faceplate.CornerRadius,
                    GridSize = 1,
                };
                // The generated scene holds a single instance of the faceplate, with id "root",
                // placed at the origin and filling the view box. It carries the placed instance's
                // context.
                var faceplateInstance = new ComponentInstanceNode("root")
                {
                    DefinitionId = faceplate.Id,
                    Context = instance.Context,
                    X = 0,
                    Y = 0,
                    Width = faceplate.ViewBoxWidth,
                    Height = faceplate.ViewBoxHeight,
                };

                // Values are chosen per faceplate parameter: the placed instance's override wins,
                // then the default of a same-named parameter on the host component, and otherwise
                // no override is set. For example, with no instance override for "Title" and a
                // host default of "Pump", the root gets "Pump".
                foreach (ComponentParameterDefinition parameter in faceplate.Parameters)
                {
                    if (instance.Overrides.TryGetValue(parameter.Name, out string? value))
                    {
                        faceplateInstance.Overrides[parameter.Name] = value;
                    }
                    else
                    {
                        // Without an override on the instance, use the default the host
                        // component declares for a parameter of the same name.
                        ComponentParameterDefinition? declared = definition.Parameters.FirstOrDefault(
                            candidate => string.Equals(candidate.Name, parameter.Name, StringComparison.Ordinal));
                        if (declared is not null)
                        {
                            faceplateInstance.Overrides[parameter.Name] = declared.DefaultValue;
                        }
                    }

                    // Bindings are copied only for names that are faceplate parameters; other
                    // bindings on the instance are not carried over.
                    if (instance.ParameterBindings.TryGetValue(parameter.Name, out string? binding))
                    {
                        faceplateInstance.ParameterBindings[parameter.Name] = binding;
                    }
                }

                faceplateScreen.Nodes.Add(faceplateInstance);
                string generatedRelative = $"faceplates/{generatedId}.scene.json";
                // Projection here also receives the context resolved from the host definition and
                // the instance, plus the faceplate, screen, instance and host ids, so the scene
                // knows which placement it serves.
                content.Add(generatedRelative, System.Text.Encoding.UTF8.GetBytes(
                    RenderSceneJson.Serialize(_projector.Project(
                        faceplateScreen,
                        componentLibrary: components,
                        assetUrls: assetUrls,
                        context: FaceplateContextSemantics.Resolve(definition, instance),
                        faceplateContext: new RenderFaceplateContext(faceplate.Id, screen.Id, instance.Id, definition.Id, "")))));
                faceplateDescriptors.Add(new RuntimeScreenDescriptor(generatedId, faceplateScreen.Name, generatedRelative, ScreenKind.Standard));

                // Each faceplate local variable becomes a screen-scoped variable of the generated
                // screen, e.g. "__component.valveFp__main__v1.root.Speed". The display name falls
                // back to the variable name when DisplayName is blank.
                instanceVariables.AddRange(faceplate.LocalVariables.Select(variable => new HmiVariableDefinition
                {
                    Id = $"__component.{generatedId}.root.{variable.Name}",
                    Name = $"{faceplate.Name} / {(string.IsNullOrWhiteSpace(variable.DisplayName) ? variable.Name : variable.DisplayName)}",
                    Description = variable.Description,
                    DataType = variable.DataType,
                    InitialValue = variable.InitialValue,
                    Persistent = variable.Persistent,
                    Scope = HmiVariableScope.Screen,
                    ScreenId = generatedId,
                }));
                // Only value-typed parameters become variables. Their initial value comes from the
                // root's overrides computed above, so the host default applies before the
                // faceplate's own default.
                instanceVariables.AddRange(faceplate.Parameters
                    .Where(parameter => IsValueParameter(parameter.ValueType))
                    .Select(parameter => new HmiVariableDefinition
                    {
                        Id = $"__component.{generatedId}.root.parameter.{parameter.Name}",
                        Name = $"{faceplate.Name} / {(string.IsNullOrWhiteSpace(parameter.DisplayName) ? parameter.Name : parameter.DisplayName)}",
                        Description = parameter.Description,
                        DataType = ParameterVariableType(parameter.ValueType),
                        InitialValue = faceplateInstance.Overrides.TryGetValue(parameter.Name, out string? value)
                            ? value
                            : parameter.DefaultValue,
                        Persistent = false,
                        Scope = HmiVariableScope.Screen,
                        ScreenId = generatedId,
                    }));
            }
        }

        // Tags are resolved against devices and connections (see CreateRuntimeTag) and written in
        // id order with the package JSON options.
        RuntimeTagDescriptor[] runtimeTags = project.Tags
            .OrderBy(item => item.Id, StringComparer.Ordinal)
            .Select(item => CreateRuntimeTag(project, item))
            .ToArray();
        content.Add("tags.json", System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(runtimeTags, RuntimePackage.JsonOptions));

        // Variables come from four sources: project-level, screen-level, those generated for
        // component instances placed on screens, and the faceplate instance variables collected
        // above. For screen "main", instance "p1" and local "Run", the id is
        // "__component.main.p1.Run". An instance whose definition is unknown contributes none.
        var runtimeVariables = project.HmiVariables
            .Concat(project.Screens.SelectMany(screen => screen.HmiVariables))
            .Concat(project.Screens.SelectMany(screen => screen.Nodes.OfType<ComponentInstanceNode>().SelectMany(instance =>
            {
                if (!components.TryGetValue(instance.DefinitionId, out ComponentDefinition? definition))
                {
                    return [];
                }

                return definition.LocalVariables.Select(variable => new HmiVariableDefinition
                {
                    Id = $"__component.{screen.Id}.{instance.Id}.{variable.Name}",
                    Name = $"{definition.Name} / {(string.IsNullOrWhiteSpace(variable.DisplayName) ? variable.Name : variable.DisplayName)}",
                    Description = variable.Description,
                    DataType = variable.DataType,
                    InitialValue = variable.InitialValue,
                    Persistent = variable.Persistent,
                    Scope = HmiVariableScope.Screen,
                    ScreenId = screen.Id,
                })
                .Concat(definition.Parameters
                    .Where(parameter => IsValueParameter(parameter.ValueType))
                    .Select(parameter => new HmiVariableDefinition
                    {
                        Id = $"__component.{screen.Id}.{instance.Id}.parameter.{parameter.Name}",
                        Name = $"{definition.Name} / {(string.IsNullOrWhiteSpace(parameter.DisplayName) ? parameter.Name : parameter.DisplayName)}",
                        Description = parameter.Description,
                        DataType = ParameterVariableType(parameter.ValueType),
                        InitialValue = instance.Overrides.TryGetValue(parameter.Name, out string? value)
                            ? value
                            : parameter.DefaultValue,
                        Persistent = false,
                        Scope = HmiVariableScope.Screen,
                        ScreenId = screen.Id,
                    }));
            })))
            .Concat(instanceVariables);
        // Sorting by id orders the output but does not merge entries that share an id.
        RuntimeHmiVariableDescriptor[] runtimeHmiVariables = runtimeVariables
            .OrderBy(item => item.Id, StringComparer.Ordinal)
            .Select(item => new RuntimeHmiVariableDescriptor(item.Id, item.Name, item.DataType, item.InitialValue, item.Persistent, item.Scope, item.ScreenId))
            .ToArray();
        content.Add("hmi-variables.json", System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(runtimeHmiVariables, RuntimePackage.JsonOptions));

        // The shell is built in viewer mode, not editor mode. It is stored with its stylesheet and
        // script at fixed paths under viewer/.
        string viewerHtml = _documents.BuildShell(editorMode: false);
        content.Add("viewer/index.html", System.Text.Encoding.UTF8.GetBytes(viewerHtml));

        string viewerCss = _documents.GetStyleSheet();
        content.Add("viewer/renderer.css", System.Text.Encoding.UTF8.GetBytes(viewerCss));

        string viewerJs = _documents.GetJavaScript();
        content.Add("viewer/renderer.js", System.Text.Encoding.UTF8.GetBytes(viewerJs));


        var assetDescriptors = new List<RuntimeAssetDescriptor>();
        foreach (ProjectAssetDefinition asset in project.Assets.OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            // The package path takes the asset id plus the source file's lower-cased extension,
            // e.g. id "logo" with path "img/Logo.PNG" becomes "assets/logo.png". A source path
            // without an extension gives just "assets/logo".
            string extension = Path.GetExtension(asset.RelativePath).ToLowerInvariant();
            string relative = "assets/" + asset.Id + extension;
            try
            {
                // The runtime serves assets under a policy that admits inline script, so an SVG
                // goes into the package only as the sanitizer's allow-listed copy.
                string assetSourcePath = workspace.GetAssetSourcePath(asset);
                // Any kind other than Svg is copied byte for byte.
                content.Add(relative, asset.Kind == ProjectAssetKind.Svg
                    ? System.Text.Encoding.UTF8.GetBytes(SvgAssetSanitizer.Sanitize(assetSourcePath).Content)
                    : await File.ReadAllBytesAsync(assetSourcePath, cancellationToken));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or InvalidDataException or System.Xml.XmlException)
            {
                return ProjectCompileResult.Failure(
                    "BUILD011",
                    $"Asset '{asset.Id}' ('{asset.RelativePath}') cannot be packaged: {exception.Message}");
            }
            // Unknown asset kinds get the generic binary type.
            string mimeType = asset.Kind switch
            {
                ProjectAssetKind.Png => "image/png",
                ProjectAssetKind.Jpeg => "image/jpeg",
                ProjectAssetKind.Svg => "image/svg+xml",
                ProjectAssetKind.Bmp => "image/bmp",
                ProjectAssetKind.Gif => "image/gif",
                ProjectAssetKind.WebP => "image/webp",
                _ => "application/octet-stream",
            };
            assetDescriptors.Add(new RuntimeAssetDescriptor(asset.Id, asset.Name, relative, mimeType));
        }

        // Menus are ordered by id. Items are ordered by their Order value, with ties broken by
        // ordinal id.
        RuntimeNavigationMenuDescriptor[] runtimeMenus = project.NavigationMenus
            .OrderBy(menu => menu.Id, StringComparer.Ordinal)
            .Select(menu => new RuntimeNavigationMenuDescriptor(
                menu.Id,
                menu.Name,
                menu.Orientation,
                menu.Presentation,
                menu.SubmenuMode,
                menu.Items
                    .OrderBy(item => item.Order)
                    .ThenBy(item => item.Id, StringComparer.Ordinal)
                    .Select(item => new RuntimeNavigationItemDescriptor(
                        item.Id,
                        item.Name,
                        item.Kind,
                        item.Target,
                        item.ParentId,
                        item.Description,
                        item.IconAssetId,
                        item.BadgeSource,
                        item.VisibleExpression,
                        item.EnabledExpression,
                        item.Order))
                    .ToArray(),
                menu.Description,
                menu.ShowIcons,
                menu.ShowBadges,
                menu.ShowSearch,
                menu.ShowBackButton,
                menu.ShowForwardButton,
                menu.ShowBreadcrumbs,
                menu.BackgroundColor,
                menu.ItemColor,
                menu.HoverColor,
                menu.ActiveColor,
                menu.TextColor,
                menu.BorderColor,
                menu.BorderWidth,
                menu.CornerRadius,
                menu.ItemSpacing,
                menu.Indent))
            .ToArray();

        // The fixed file names here match the content keys added above, and the common screen and
        // default menu ids are passed as they are, including blank ones.
        var manifest = new RuntimePackageManifest(
            "1.0",
            project.SchemaVersion,
            project.Id,
            project.Name,
            project.DefaultScreenId,
            screenDescriptors,
            "tags.json",
            "viewer/index.html",
            string.Empty,
            faceplateDescriptors,
            assetDescriptors,
            "hmi-variables.json",
            project.CommonScreenId,
            project.DefaultNavigationMenuId,
            runtimeMenus);

        // A new reader opens the written file, so the result reflects what is on disk. A failure
        // is reported after the write, and this method leaves the file in place.
        await _packages.WriteAsync(destinationPath, manifest, content, cancellationToken);
        RuntimePackageReadResult readback = await new RuntimePackageReader().ReadAsync(destinationPath, cancellationToken);
        if (!readback.IsSuccess)
        {
            string fullPath = Path.GetFullPath(destinationPath);
            // Each reader message becomes its own BUILD007 error carrying the absolute destination
            // path.
            return new ProjectCompileResult(null, null, readback.Diagnostics
                .Select(message => new ProjectFileDiagnostic(
                    "BUILD007",
                    DiagnosticSeverity.Error,
                    "The package was written but could not be read back: " + message,
                    fullPath))
                .ToArray());
        }

        // The manifest returned is the one parsed from the package, not the in-memory instance
        // built above.
        return new ProjectCompileResult(Path.GetFullPath(destinationPath), readback.Package!.Manifest, Array.Empty<ProjectFileDiagnostic>());
    }

    /// <summary>
    /// Tag, screen and faceplate parameters name things rather than hold values, so they get no HMI
    /// variable.
    /// </summary>
    private static bool IsValueParameter(ComponentParameterType type) =>
        type is not (ComponentParameterType.Tag or ComponentParameterType.Screen or ComponentParameterType.Faceplate);

    /// <summary>
    /// Boolean, Number and Integer map to their variable types, and any other parameter type is
    /// held as a string.
    /// </summary>
    private static HmiVariableType ParameterVariableType(ComponentParameterType type) => type switch
    {
        ComponentParameterType.Boolean => HmiVariableType.Boolean,
        ComponentParameterType.Number => HmiVariableType.Double,
        ComponentParameterType.Integer => HmiVariableType.Integer,
        _ => HmiVariableType.String,
    };

    /// <summary>
    /// The tag's own protocol and address are used unless its device exists and a channel resolves.
    /// In that case the channel's protocol wins, and the address is rebuilt for Modbus TCP and OPC
    /// UA; other protocols keep the tag address.
    /// </summary>
    private static RuntimeTagDescriptor CreateRuntimeTag(MetaProject project, TagDefinition tag)
    {
        TagProtocol protocol = tag.Protocol;
        string? address = tag.Address;
        if (tag.DeviceId is not null && project.FindDevice(tag.DeviceId) is { } device)
        {
            if (ResolveChannel(project, device, tag) is { } channel)
            {
                protocol = channel.Protocol;
                address = channel.Protocol switch
                {
                    TagProtocol.ModbusTcp => $"modbus-tcp://{device.Host}:{channel.Port}/{channel.UnitId}/{ApplyModbusOrdering(tag.Address?.TrimStart('/'), tag)}",
                    TagProtocol.OpcUa => OpcEndpoint(channel) + "|" + tag.Address,
                    _ => tag.Address,
                };
            }
        }

        return new RuntimeTagDescriptor(
            tag.Id,
            tag.DataType,
            tag.Unit,
            address,
            tag.TestValue,
            tag.Writable,
            tag.LowAlarm,
            tag.HighAlarm,
            protocol,
            tag.PollIntervalMs,
            tag.Enabled,
            tag.Scale,
            tag.Offset,
            tag.DeviceId,
            tag.Name,
            tag.Description,
            tag.ConnectionId);
    }

    /// <summary>
    /// The order of precedence is: the tag's connection id, then the device's connection id, then
    /// the first connection of the device using the tag's protocol. A tag connection id that
    /// resolves to nothing returns null without trying the later options.
    /// </summary>
    private static ConnectionDefinition? ResolveChannel(MetaProject project, DeviceDefinition device, TagDefinition tag)
    {
        if (!string.IsNullOrWhiteSpace(tag.ConnectionId))
        {
            return project.FindConnection(tag.ConnectionId);
        }

        if (!string.IsNullOrWhiteSpace(device.ConnectionId) && project.FindConnection(device.ConnectionId) is { } primary)
        {
            return primary;
        }

        return project.Connections.FirstOrDefault(connection =>
            string.Equals(connection.DeviceId, device.Id, StringComparison.Ordinal)
            && connection.Protocol == tag.Protocol);
    }

    /// <summary>
    /// A secured connection, or one whose URL is not absolute, keeps its URL with trailing slashes
    /// removed, and null stays null.
    /// </summary>
    private static string? OpcEndpoint(ConnectionDefinition connection)
    {
        if (connection.UseSecurity || !Uri.TryCreate(connection.EndpointUrl, UriKind.Absolute, out Uri? uri))
        {
            return connection.EndpointUrl?.TrimEnd('/');
        }

        var builder = new UriBuilder(uri);
        // Other security settings are replaced by one "security=none", e.g. the query
        // "a=1&security=x" becomes "a=1&security=none". Other parameters keep their order.
        IEnumerable<string> parts = builder.Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(part => !part.StartsWith("security=", StringComparison.OrdinalIgnoreCase))
            .Append("security=none");
        builder.Query = string.Join('&', parts);
        return builder.Uri.ToString().TrimEnd('/');
    }

    private static string ApplyModbusOrdering(string? relativeAddress, TagDefinition tag)
    {
        // A blank address gets no ordering suffix, and null becomes an empty string.
        if (string.IsNullOrWhiteSpace(relativeAddress))
        {
            return relativeAddress ?? string.Empty;
        }

        // The suffix extends an existing query, e.g. "40001?count=2" with little-endian bytes and
        // low word first becomes "40001?count=2&byteOrder=little&wordOrder=low". Any other byte or
        // word order is written as big or high.
        char separator = relativeAddress.Contains('?', StringComparison.Ordinal) ? '&' : '?';
        return $"{relativeAddress}{separator}byteOrder={(tag.ByteOrder is ModbusByteOrder.LittleEndian ? "little" : "big")}&wordOrder={(tag.WordOrder is ModbusWordOrder.LowWordFirst ? "low" : "high")}";
    }
}
