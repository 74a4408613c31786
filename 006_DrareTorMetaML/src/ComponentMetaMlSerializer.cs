/*
 * Converts component and faceplate definitions to and from MetaML XML. Parse loads the text with
 * line info, checks the root attributes and the six allowed child sections, builds a
 * ComponentDefinition or FaceplateDefinition, then passes the Template children to a
 * ScreenMetaMlSerializer inside a generated Screen element. It finishes by running
 * ProjectModelValidator over a one-item throwaway project. Serialize runs that same validation
 * first, reuses the screen serializer to write the nodes, and writes each collection sorted by an
 * ordinal key. Apart from a null source, Parse reports problems as diagnostics and returns a value
 * only when none of them is an error.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using DrareTor.ProjectModel;

namespace DrareTor.MetaML;

/// <summary>
/// Serializes component definitions using the <c>Component</c> MetaML root.
/// </summary>
public sealed partial class ComponentMetaMlSerializer
{
    /// <summary>
    /// One screen serializer instance handles both directions of the Template content. Parse feeds
    /// it a generated Screen document, and Serialize turns the component nodes into Screen XML and
    /// lifts out its children.
    /// </summary>
    private readonly ScreenMetaMlSerializer _screenSerializer = new();

    /// <summary>
    /// Validator codes in this list are dropped by both Parse and Serialize. A standalone
    /// component, checked inside a one-item project, is therefore never rejected for any of these
    /// findings.
    /// </summary>
    private static readonly string[] ProjectLevelCodes =
    [
        "MODEL044",
        "MODEL070",
        "MODEL097",
        "MODEL103",
        "MODEL104",
        "FACEPLATE_NOT_FOUND",
        "FACEPLATE_COMPONENT_NOT_FOUND",
        "FACEPLATE_CONTEXT_MEMBER_NOT_FOUND",
        "FACEPLATE_CONTEXT_COMMAND_NOT_FOUND",
        "FACEPLATE_DEFAULT_REFERENCE_INVALID",
        "FACEPLATE_CONTEXT_REQUIRED",
        "FACEPLATE_RECURSION_INVALID"
    ];

    /// <summary>
    /// Returns a result whose value is null whenever any diagnostic has Error severity. The
    /// diagnostics list is always returned so callers can show every problem found, not only the
    /// first one.
    /// </summary>
    public MetaMlParseResult<ComponentDefinition> Parse(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var diagnostics = new List<MetaMlDiagnostic>();
        XDocument document;
        try
        {
            // SetLineInfo is what makes CreateDiagnostic able to report line and column. Elements
            // built in memory later in this method carry no such info.
            document = XDocument.Parse(source, LoadOptions.SetLineInfo);
        }
        catch (XmlException xmlException)
        {
            // Malformed XML stops parsing at once with the parser's own message and position,
            // because no tree exists to inspect further.
            return new MetaMlParseResult<ComponentDefinition>(
                null,
                [new MetaMlDiagnostic("COMP001", DiagnosticSeverity.Error, xmlException.Message, xmlException.LineNumber, xmlException.LinePosition)]);
        }

        var root = document.Root;
        // A missing root and an unexpected root name share one diagnostic. CreateDiagnostic
        // accepts a null source and then reports no position.
        if (root == null || (root.Name != "Component" && root.Name != "Faceplate"))
        {
            return new MetaMlParseResult<ComponentDefinition>(
                null,
                [CreateDiagnostic("COMP002", "The document root must be <Component> or <Faceplate>.", root)]);
        }

        // A Faceplate root is parsed exactly like a Component root. The only differences are the
        // concrete type created below and the openMode attribute.
        var isFaceplate = root.Name == "Faceplate";
        // The Component and Faceplate roots share this allow-list, so openMode and faceplateId are
        // accepted on either root. openMode is only read when the root is a Faceplate.
        ValidateAttributes(
            root,
            [
                "schemaVersion", "id", "name", "description", "category", "keywords",
                "revision", "libraryOrigin", "folderId", "viewBoxWidth", "viewBoxHeight",
                "resizeMode", "openMode", "backgroundTransparent", "background",
                "gradientStart", "gradientEnd", "gradientAngle", "border",
                "borderWidth", "cornerRadius", "clipToBounds", "faceplateId"
            ],
            diagnostics);

        // All five required values are read before anything is checked. A document missing several
        // of them therefore gets one COMP010 or COMP011 for each, not just for the first.
        var schemaVersion = Required(root, "schemaVersion", diagnostics);
        var id = Required(root, "id", diagnostics);
        var name = Required(root, "name", diagnostics);
        var viewBoxWidth = RequiredDouble(root, "viewBoxWidth", diagnostics);
        var viewBoxHeight = RequiredDouble(root, "viewBoxHeight", diagnostics);
        // A missing resizeMode becomes the text "Uniform". That text then goes through the same
        // case-insensitive TryParse as an explicit value, so "uniform" and "UNIFORM" are also
        // accepted.
        var resizeModeText = (string?)root.Attribute("resizeMode") ?? nameof(ComponentResizeMode.Uniform);

        if (schemaVersion != null && !ProjectSchema.IsSupported(schemaVersion))
        {
            diagnostics.Add(CreateDiagnostic(
                "COMP003",
                $"Schema version '{schemaVersion}' is not supported.",
                root));
        }
        // When parsing fails, resizeMode holds the enum default. That default is never used,
        // because the COMP004 error forces the early return below.
        if (!Enum.TryParse<ComponentResizeMode>(resizeModeText, true, out var resizeMode))
        {
            diagnostics.Add(CreateDiagnostic(
                "COMP004",
                $"Resize mode '{resizeModeText}' is not supported.",
                root.Attribute("resizeMode")));
        }
        // Each section is gathered as an array so the count checks below can report duplicates.
        // Only a section with exactly one occurrence is processed later.
        var parameters = root.Elements("Parameters").ToArray();
        var localVariables = root.Elements("LocalVariables").ToArray();
        var ports = root.Elements("Ports").ToArray();
        var portOrientationRules = root.Elements("PortOrientationRules").ToArray();
        var commands = root.Elements("Commands").ToArray();
        var templates = root.Elements("Template").ToArray();

        // Any root child outside the six known section names is reported. Its content is never
        // looked at.
        foreach (var unknown in root.Elements()
            .Where(element => element.Name != "Parameters" && element.Name != "LocalVariables" &&
                element.Name != "Ports" && element.Name != "PortOrientationRules" &&
                element.Name != "Commands" && element.Name != "Template"))
        {
            diagnostics.Add(CreateDiagnostic(
                "COMP005",
                $"Element <{unknown.Name.LocalName}> is not supported inside <Component>.",
                unknown));
        }
        if (commands.Length > 1)
        {
            diagnostics.Add(CreateDiagnostic("COMP020", "A component can contain at most one <Commands> element.", root));
        }
        // Both zero and two or more Template elements are errors. The later code can then index
        // templates[0] without a check.
        if (templates.Length != 1)
        {
            diagnostics.Add(CreateDiagnostic("COMP006", "A component must contain exactly one <Template> element.", root));
        }
        if (parameters.Length > 1)
        {
            diagnostics.Add(CreateDiagnostic("COMP007", "A component can contain at most one <Parameters> element.", root));
        }
        if (localVariables.Length > 1)
        {
            diagnostics.Add(CreateDiagnostic("COMP013", "A component can contain at most one <LocalVariables> element.", root));
        }
        if (ports.Length > 1)
        {
            diagnostics.Add(CreateDiagnostic("COMP016", "A component can contain at most one <Ports> element.", root));
        }
        // This is the first cut-off. Any error so far, including unknown attributes from
        // ValidateAttributes, stops before a definition is built. Problems found from here on are
        // still collected, and only the final check decides the result.
        if (id == null || name == null || viewBoxWidth is null || viewBoxHeight is null ||
            diagnostics.Any(item => item.Severity == DiagnosticSeverity.Error) ||
            templates.Length != 1)
        {
            return new MetaMlParseResult<ComponentDefinition>(null, diagnostics);
        }

        // For a Faceplate, openMode falls back to Embedded when it is absent or not a known name.
        // Unlike resizeMode, an unreadable openMode produces no diagnostic.
        ComponentDefinition definition = isFaceplate
            ? new FaceplateDefinition(id, name, viewBoxWidth.Value, viewBoxHeight.Value)
            {
                OpenMode = Enum.TryParse<FaceplateOpenMode>(
                    (string?)root.Attribute("openMode"),
                    true,
                    out var openMode)
                        ? openMode
                        : FaceplateOpenMode.Embedded
            }
            : new ComponentDefinition(id, name, viewBoxWidth.Value, viewBoxHeight.Value);
        definition.ResizeMode = resizeMode;
        // Optional text attributes become empty strings rather than null. Revision defaults to
        // "1.0" and an unknown or absent libraryOrigin to Project, both without a diagnostic.
        definition.Description = (string?)root.Attribute("description") ?? string.Empty;
        definition.Category = (string?)root.Attribute("category") ?? string.Empty;
        definition.Keywords = (string?)root.Attribute("keywords") ?? string.Empty;
        definition.Revision = (string?)root.Attribute("revision") ?? "1.0";
        definition.LibraryOrigin = Enum.TryParse<ComponentLibraryOrigin>(
            (string?)root.Attribute("libraryOrigin"),
            true,
            out var origin)
                ? origin
                : ComponentLibraryOrigin.Project;
        definition.FolderId = (string?)root.Attribute("folderId");
        definition.IsBackgroundTransparent = ReadOptionalBoolean(
            root,
            "backgroundTransparent",
            true,
            diagnostics);
        // When background or border is absent, the property keeps whatever value the new
        // definition already holds, so the type's own default survives.
        definition.BackgroundColor = (string?)root.Attribute("background") ??
                                     definition.BackgroundColor;
        definition.GradientStart = (string?)root.Attribute("gradientStart");
        definition.GradientEnd = (string?)root.Attribute("gradientEnd");
        // Each optional numeric or boolean attribute uses its stated fallback when absent. A
        // present but unreadable value adds a COMP011 or COMP016 error and also takes the
        // fallback, which turns the final result into a failure.
        definition.GradientAngle = ReadOptionalDouble(root, "gradientAngle", 90, diagnostics);
        definition.BorderColor = (string?)root.Attribute("border") ?? definition.BorderColor;
        definition.BorderWidth = ReadOptionalDouble(root, "borderWidth", 0, diagnostics);
        definition.CornerRadius = ReadOptionalDouble(root, "cornerRadius", 0, diagnostics);
        definition.ClipToBounds = ReadOptionalBoolean(root, "clipToBounds", true, diagnostics);
        definition.FaceplateId = (string?)root.Attribute("faceplateId");

        if (parameters.Length == 1)
        {
            // Container elements accept no attributes at all, so any attribute on <Parameters> is
            // reported as COMP012.
            ValidateAttributes(parameters[0], [], diagnostics);
            foreach (var parameterElement in parameters[0].Elements())
            {
                if (parameterElement.Name != "Parameter")
                {
                    diagnostics.Add(CreateDiagnostic(
                        "COMP005",
                        $"Element <{parameterElement.Name.LocalName}> is not supported inside <Parameters>.",
                        parameterElement));
                    continue;
                }
                // Unknown attributes and child elements are reported before the name is checked.
                // Those problems still appear when the parameter is later skipped for a missing or
                // invalid name.
                ValidateAttributes(
                    parameterElement,
                    [
                        "name", "target", "default", "displayName", "description",
                        "type", "direction", "required"
                    ],
                    diagnostics);
                var parameterName = Required(parameterElement, "name", diagnostics);
                var defaultValue = (string?)parameterElement.Attribute("default") ?? string.Empty;
                var attributeTarget = (string?)parameterElement.Attribute("target");
                var targetElements = parameterElement.Elements("Target").ToArray();
                foreach (var child in parameterElement.Elements()
                    .Where(child => child.Name != "Target"))
                {
                    diagnostics.Add(CreateDiagnostic(
                        "COMP005",
                        $"Element <{child.Name.LocalName}> is not supported inside <Parameter>.",
                        child));
                }
                foreach (var targetElement in targetElements)
                {
                    ValidateAttributes(targetElement, ["path"], diagnostics);
                }
                // The target attribute comes first, followed by each Target child's path in
                // document order. Blank entries are dropped. For example, target="a" with two
                // <Target path="b"/> children gives [a, b, b].
                var targetPaths = new List<string>();
                if (!string.IsNullOrWhiteSpace(attributeTarget))
                {
                    targetPaths.Add(attributeTarget);
                }
                targetPaths.AddRange(targetElements
                    .Select(item => (string?)item.Attribute("path"))
                    .Where(item => !string.IsNullOrWhiteSpace(item))!);

                // A missing name has already been reported as COMP010 by Required. The parameter
                // is simply left out.
                if (parameterName == null) continue;
                // Names must start with a letter or underscore, followed by letters, digits,
                // underscores or hyphens. For example, "level_1" and "in-flow" pass, while
                // "1level" fails with COMP008.
                if (!IdentifierPattern().IsMatch(parameterName))
                {
                    diagnostics.Add(CreateDiagnostic(
                        "COMP008",
                        $"Parameter name '{parameterName}' is not a valid identifier.",
                        parameterElement.Attribute("name")));
                    continue;
                }
                // An absent or unknown type silently becomes String, and an unknown direction
                // below becomes Input. Neither case adds a diagnostic.
                if (!Enum.TryParse<ComponentParameterType>(
                        (string?)parameterElement.Attribute("type"),
                        true,
                        out var type))
                {
                    type = ComponentParameterType.String;
                }
                if (!Enum.TryParse<ComponentParameterDirection>(
                        (string?)parameterElement.Attribute("direction"),
                        true,
                        out var direction))
                {
                    direction = ComponentParameterDirection.Input;
                }
                // The first collected path becomes the primary target. With no paths at all, the
                // target is an empty string.
                var parameter = new ComponentParameterDefinition(
                    parameterName,
                    targetPaths.FirstOrDefault() ?? string.Empty,
                    defaultValue)
                {
                    DisplayName = (string?)parameterElement.Attribute("displayName") ?? string.Empty,
                    Description = (string?)parameterElement.Attribute("description") ?? string.Empty,
                    ValueType = type,
                    Direction = direction,
                    IsRequired = ReadOptionalBoolean(parameterElement, "required", false, diagnostics)
                };
                // Only the paths after the first are added to Targets, deduplicated with ordinal
                // comparison. With [a, b, b], "a" is the primary target and only one "b" is added.
                foreach (var extraTarget in targetPaths.Skip(1).Distinct(StringComparer.Ordinal))
                {
                    parameter.Targets.Add(extraTarget);
                }
                definition.Parameters.Add(parameter);
            }
        }

        if (commands.Length == 1)
        {
            ValidateAttributes(commands[0], [], diagnostics);
            foreach (var element in commands[0].Elements())
            {
                if (element.Name != "Command")
                {
                    diagnostics.Add(CreateDiagnostic(
                        "COMP021",
                        $"Element <{element.Name.LocalName}> is not supported inside <Commands>.",
                        element));
                    continue;
                }
                ValidateAttributes(element, [
                    "name", "displayName", "description", "kind", "required",
                    "confirmation", "authorizationRole"
                ], diagnostics);
                // Commands check their name directly rather than through Required. A blank name
                // reports COMP022 instead of COMP010, and the command is skipped.
                var commandName = (string?)element.Attribute("name");
                if (string.IsNullOrWhiteSpace(commandName))
                {
                    diagnostics.Add(CreateDiagnostic(
                        "COMP022",
                        "A <Command> element needs a 'name'.",
                        element));
                    continue;
                }
                if (!Enum.TryParse<ComponentCommandKind>(
                        (string?)element.Attribute("kind"), true, out var kind))
                {
                    kind = ComponentCommandKind.Action;
                }
                if (!Enum.TryParse<ComponentCommandConfirmation>(
                        (string?)element.Attribute("confirmation"), true, out var confirmation))
                {
                    confirmation = ComponentCommandConfirmation.None;
                }
                // DisplayName falls back to the command name, not to an empty string. An unknown
                // kind becomes Action and an unknown confirmation becomes None, both silently.
                definition.Commands.Add(new ComponentCommandDefinition(commandName)
                {
                    DisplayName = (string?)element.Attribute("displayName") ?? commandName,
                    Description = (string?)element.Attribute("description") ?? string.Empty,
                    Kind = kind,
                    IsRequired = ReadOptionalBoolean(element, "required", false, diagnostics),
                    Confirmation = confirmation,
                    AuthorizationRole =
                        (string?)element.Attribute("authorizationRole") ?? string.Empty
                });
            }
        }

        if (localVariables.Length == 1)
        {
            ValidateAttributes(localVariables[0], [], diagnostics);
            foreach (var variableElement in localVariables[0].Elements())
            {
                if (variableElement.Name != "Variable")
                {
                    diagnostics.Add(CreateDiagnostic(
                        "COMP005",
                        $"Element <{variableElement.Name.LocalName}> is not supported inside <LocalVariables>.",
                        variableElement));
                    continue;
                }
                ValidateAttributes(
                    variableElement,
                    [
                        "name", "displayName", "description", "type",
                        "initial", "persistent"
                    ],
                    diagnostics);
                // A missing name has been reported by Required. An invalid one gets COMP015 and
                // points at the whole Variable element rather than its name attribute.
                var variableName = Required(variableElement, "name", diagnostics);
                if (variableName == null) continue;
                if (!IdentifierPattern().IsMatch(variableName))
                {
                    diagnostics.Add(CreateDiagnostic(
                        "COMP015",
                        $"Local variable name '{variableName}' is not a valid identifier.",
                        variableElement));
                    continue;
                }
                // An absent or unknown type becomes String without a diagnostic. The initial value
                // is kept as raw text and is not checked against the type here.
                if (!Enum.TryParse<HmiVariableType>(
                        (string?)variableElement.Attribute("type"),
                        true,
                        out var variableType))
                {
                    variableType = HmiVariableType.String;
                }
                definition.LocalVariables.Add(new ComponentVariableDefinition
                {
                    Name = variableName,
                    DisplayName = (string?)variableElement.Attribute("displayName") ?? string.Empty,
                    Description = (string?)variableElement.Attribute("description") ?? string.Empty,
                    DataType = variableType,
                    InitialValue = (string?)variableElement.Attribute("initial") ?? string.Empty,
                    Persistent = ReadOptionalBoolean(
                        variableElement,
                        "persistent",
                        false,
                        diagnostics)
                });
            }
        }

        if (ports.Length == 1)
        {
            ValidateAttributes(ports[0], [], diagnostics);
            foreach (var portElement in ports[0].Elements())
            {
                if (portElement.Name != "Port")
                {
                    diagnostics.Add(CreateDiagnostic(
                        "COMP005",
                        $"Element <{portElement.Name.LocalName}> is not supported inside <Ports>.",
                        portElement));
                    continue;
                }
                ValidateAttributes(
                    portElement,
                    [
                        "id", "displayName", "description", "kind", "direction",
                        "anchor", "maxConnections", "x", "y", "angle"
                    ],
                    diagnostics);
                // All three required values are read before the check, so a port missing both x
                // and y reports two errors. A port with any of them missing is left out.
                var portId = Required(portElement, "id", diagnostics);
                var x = RequiredDouble(portElement, "x", diagnostics);
                var y = RequiredDouble(portElement, "y", diagnostics);
                if (portId == null || x is null || y is null) continue;
                // DisplayName falls back to the port id. kind, direction and anchor fall back to
                // Electrical, Bidirectional and Bidirectional without a diagnostic. maxConnections
                // defaults to 1 and is not range-checked here.
                definition.Ports.Add(new ComponentPortDefinition
                {
                    Id = portId,
                    DisplayName = (string?)portElement.Attribute("displayName") ?? portId,
                    Description = (string?)portElement.Attribute("description") ?? string.Empty,
                    Kind = Enum.TryParse<ComponentPortKind>(
                        (string?)portElement.Attribute("kind"),
                        true,
                        out var portKind)
                            ? portKind
                            : ComponentPortKind.Electrical,
                    Direction = Enum.TryParse<ComponentPortDirection>(
                        (string?)portElement.Attribute("direction"),
                        true,
                        out var portDirection)
                            ? portDirection
                            : ComponentPortDirection.Bidirectional,
                    Anchor = Enum.TryParse<ComponentPortAnchor>(
                        (string?)portElement.Attribute("anchor"),
                        true,
                        out var anchor)
                            ? anchor
                            : ComponentPortAnchor.Bidirectional,
                    MaxConnections = ReadOptionalInt(
                        portElement,
                        "maxConnections",
                        1,
                        diagnostics),
                    X = x.Value,
                    Y = y.Value,
                    Angle = ReadOptionalDouble(portElement, "angle", 0, diagnostics)
                });
            }
        }

        if (portOrientationRules.Length == 1)
        {
            ValidateAttributes(portOrientationRules[0], [], diagnostics);
            foreach (var ruleElement in portOrientationRules[0].Elements())
            {
                if (ruleElement.Name != "Rule")
                {
                    diagnostics.Add(CreateDiagnostic(
                        "COMP005",
                        $"Element <{ruleElement.Name.LocalName}> is not supported inside <PortOrientationRules>.",
                        ruleElement));
                    continue;
                }
                ValidateAttributes(
                    ruleElement,
                    ["parameter", "value", "rotation", "centerX", "centerY"],
                    diagnostics);
                // Both keys are read before the check so that each one missing is reported.
                // rotation, centerX and centerY default to 0.
                var parameter = Required(ruleElement, "parameter", diagnostics);
                var value = Required(ruleElement, "value", diagnostics);
                if (parameter == null || value == null) continue;
                definition.PortOrientationRules.Add(new ComponentPortOrientationRule(
                    parameter,
                    value,
                    ReadOptionalDouble(ruleElement, "rotation", 0, diagnostics))
                {
                    CenterX = ReadOptionalDouble(ruleElement, "centerX", 0, diagnostics),
                    CenterY = ReadOptionalDouble(ruleElement, "centerY", 0, diagnostics)
                });
            }
        }

        // No early-return check covers the blocks above. If the section loops added errors, the
        // template is still parsed so its problems are reported too.
        ValidateAttributes(templates[0], [], diagnostics);
        // Template children are wrapped in a generated Screen element so the screen serializer can
        // parse them. The element takes the component's id and name, uses the view box as width
        // and height, and sets grid to 1. Each child is deep-copied so the source document is left
        // as it was.
        var screenElement = new XElement(
            "Screen",
            new XAttribute("schemaVersion", "1.0"),
            new XAttribute("id", id),
            new XAttribute("name", name),
            new XAttribute("width", Format(viewBoxWidth.Value)),
            new XAttribute("height", Format(viewBoxHeight.Value)),
            new XAttribute("grid", "1"),
            templates[0].Elements().Select(element => new XElement(element)));
        // The wrapper goes out as text and is read back, because the screen serializer only
        // accepts a string.
        var screenResult = _screenSerializer.Parse(
            new XDocument(screenElement).ToString());
        // Screen diagnostics keep their severity and message but get a "COMP-" prefix on their
        // code, so callers can tell template problems from component-level ones.
        diagnostics.AddRange(screenResult.Diagnostics.Select(
            item => item with { Code = "COMP-" + item.Code }));
        // Nodes are copied only when the screen parse succeeded. Otherwise the definition keeps
        // whatever nodes it had, and the screen diagnostics explain why.
        if (screenResult.IsSuccess)
        {
            foreach (var node in screenResult.Value!.Nodes)
            {
                definition.Nodes.Add(node);
            }
        }

        // Model-level rules run on a throwaway project holding only this definition. The
        // definition goes into the list that matches its concrete type.
        var validationProject = new MetaProject("validation", "Validation");
        AddToProject(validationProject, definition);
        foreach (var modelDiagnostic in ProjectModelValidator.Validate(validationProject)
            .Where(item => !ProjectLevelCodes.Contains(item.Code)))
        {
            // Validator findings have no XML position, so line and column are null. Each one
            // carries the ObjectId of the model object it concerns.
            diagnostics.Add(new MetaMlDiagnostic(
                modelDiagnostic.Code,
                modelDiagnostic.Severity,
                modelDiagnostic.Message,
                null,
                null,
                modelDiagnostic.ObjectId));
        }

        // Warnings alone still yield the definition. Any error, from any stage, returns null
        // alongside the full diagnostics list.
        return diagnostics.Any(item => item.Severity == DiagnosticSeverity.Error)
            ? new MetaMlParseResult<ComponentDefinition>(null, diagnostics)
            : new MetaMlParseResult<ComponentDefinition>(definition, diagnostics);
    }

    /// <summary>
    /// The pattern check matters because FaceplateDefinition is a ComponentDefinition. Testing for
    /// it first puts faceplates in Faceplates and nothing else in Components.
    /// </summary>
    private static void AddToProject(MetaProject project, ComponentDefinition component)
    {
        if (component is FaceplateDefinition faceplate)
        {
            project.Faceplates.Add(faceplate);
        }
        else
        {
            project.Components.Add(component);
        }
    }

    /// <summary>
    /// Serialization refuses a component that fails validation, using the same filter as Parse.
    /// Output from a model that passes should then not fail Parse's model-level checks.
    /// </summary>
    public string Serialize(ComponentDefinition component)
    {
        ArgumentNullException.ThrowIfNull(component);
        var validationProject = new MetaProject("validation", "Validation");
        AddToProject(validationProject, component);
        var modelError = ProjectModelValidator.Validate(validationProject)
            .Where(item => !ProjectLevelCodes.Contains(item.Code))
            .FirstOrDefault(item => item.Severity == DiagnosticSeverity.Error);
        if (modelError != null)
        {
            // Only the first error's message is included. Any later errors are not listed.
            throw new InvalidOperationException(
                "Cannot serialize an invalid component: " + modelError.Message);
        }

        // The nodes go through a ScreenDefinition so the screen serializer writes them in its
        // usual format. GridSize 1 mirrors the grid="1" that Parse puts on its generated Screen
        // element.
        var screen = new ScreenDefinition(
            component.Id,
            component.Name,
            component.ViewBoxWidth,
            component.ViewBoxHeight)
        {
            GridSize = 1
        };
        foreach (var node in component.Nodes)
        {
            screen.Nodes.Add(node);
        }
        // Only the children of the produced Screen root are kept. Its own attributes are dropped,
        // because the Component root carries the id, name and view box.
        var screenDocument = XDocument.Parse(_screenSerializer.Serialize(screen));
        var screenElement = screenDocument.Root!;

        // Optional attributes are written as null when blank, and XElement ignores null content,
        // so they are left out. Parse turns a missing description, category or keywords back into
        // an empty string, so those values round-trip.
        var root = new XElement(
            component is FaceplateDefinition ? "Faceplate" : "Component",
            new XAttribute("schemaVersion", "1.0"),
            new XAttribute("id", component.Id),
            new XAttribute("name", component.Name),
            string.IsNullOrWhiteSpace(component.Category)
                ? null
                : new XAttribute("category", component.Category),
            string.IsNullOrWhiteSpace(component.Keywords)
                ? null
                : new XAttribute("keywords", component.Keywords),
            new XAttribute("revision", component.Revision),
            new XAttribute("libraryOrigin", component.LibraryOrigin),
            new XAttribute("viewBoxWidth", Format(component.ViewBoxWidth)),
            new XAttribute("viewBoxHeight", Format(component.ViewBoxHeight)),
            new XAttribute("resizeMode", component.ResizeMode),
            new XAttribute("backgroundTransparent", component.IsBackgroundTransparent),
            new XAttribute("background", component.BackgroundColor),
            new XAttribute("gradientAngle", Format(component.GradientAngle)),
            new XAttribute("border", component.BorderColor),
            new XAttribute("borderWidth", Format(component.BorderWidth)),
            new XAttribute("cornerRadius", Format(component.CornerRadius)),
            new XAttribute("clipToBounds", component.ClipToBounds),
            string.IsNullOrWhiteSpace(component.GradientStart)
                ? null
                : new XAttribute("gradientStart", component.GradientStart),
            string.IsNullOrWhiteSpace(component.GradientEnd)
                ? null
                : new XAttribute("gradientEnd", component.GradientEnd),
            string.IsNullOrWhiteSpace(component.FaceplateId)
                ? null
                : new XAttribute("faceplateId", component.FaceplateId),
            string.IsNullOrWhiteSpace(component.Description)
                ? null
                : new XAttribute("description", component.Description),
            string.IsNullOrWhiteSpace(component.FolderId)
                ? null
                : new XAttribute("folderId", component.FolderId),
            component is FaceplateDefinition faceplateDefinition
                ? new XAttribute("openMode", faceplateDefinition.OpenMode)
                : null,
            new XElement(
                "Parameters",
                component.Parameters.OrderBy(item => item.Name, StringComparer.Ordinal).Select(item =>
                    new XElement(
                        "Parameter",
                        new XAttribute("name", item.Name),
                        string.IsNullOrWhiteSpace(item.Target)
                            ? null
                            : new XAttribute("target", item.Target),
                        new XAttribute("default", item.DefaultValue),
                        new XAttribute("type", item.ValueType),
                        new XAttribute("direction", item.Direction),
                        new XAttribute("required", item.IsRequired),
                        string.IsNullOrWhiteSpace(item.DisplayName)
                            ? null
                            : new XAttribute("displayName", item.DisplayName),
                        string.IsNullOrWhiteSpace(item.Description)
                            ? null
                            : new XAttribute("description", item.Description),
                        item.Targets.Skip(1).Distinct(StringComparer.Ordinal)
                            .Select(target => new XElement(
                                "Target",
                                new XAttribute("path", target)))))),
            new XElement(
                "LocalVariables",
                component.LocalVariables
                    .OrderBy(item => item.Name, StringComparer.Ordinal)
                    .Select(item => new XElement(
                        "Variable",
                        new XAttribute("name", item.Name),
                        new XAttribute("type", item.DataType),
                        new XAttribute("initial", item.InitialValue),
                        new XAttribute("persistent", item.Persistent),
                        string.IsNullOrWhiteSpace(item.DisplayName)
                            ? null
                            : new XAttribute("displayName", item.DisplayName),
                        string.IsNullOrWhiteSpace(item.Description)
                            ? null
                            : new XAttribute("description", item.Description)))),
            new XElement(
                "Ports",
                component.Ports.OrderBy(item => item.Id, StringComparer.Ordinal).Select(item =>
                    new XElement(
                        "Port",
                        new XAttribute("id", item.Id),
                        new XAttribute("kind", item.Kind),
                        new XAttribute("direction", item.Direction),
                        new XAttribute("anchor", item.Anchor),
                        new XAttribute("maxConnections", item.MaxConnections),
                        new XAttribute("x", Format(item.X)),
                        new XAttribute("y", Format(item.Y)),
                        new XAttribute("angle", Format(item.Angle)),
                        string.IsNullOrWhiteSpace(item.DisplayName)
                            ? null
                            : new XAttribute("displayName", item.DisplayName),
                        string.IsNullOrWhiteSpace(item.Description)
                            ? null
                            : new XAttribute("description", item.Description)))),
            new XElement(
                "PortOrientationRules",
                component.PortOrientationRules
                    .OrderBy(item => item.Parameter, StringComparer.Ordinal)
                    .ThenBy(item => item.Value, StringComparer.Ordinal)
                    .Select(item => new XElement(
                        "Rule",
                        new XAttribute("parameter", item.Parameter),
                        new XAttribute("value", item.Value),
                        new XAttribute("rotation", Format(item.Rotation)),
                        new XAttribute("centerX", Format(item.CenterX)),
                        new XAttribute("centerY", Format(item.CenterY))))),
            new XElement(
                "Commands",
                component.Commands
                    .OrderBy(item => item.Name, StringComparer.Ordinal)
                    .Select(item => new XElement(
                        "Command",
                        new XAttribute("name", item.Name),
                        new XAttribute("kind", item.Kind),
                        new XAttribute("required", item.IsRequired),
                        new XAttribute("confirmation", item.Confirmation),
                        string.IsNullOrWhiteSpace(item.DisplayName) ? null
                            : new XAttribute("displayName", item.DisplayName),
                        string.IsNullOrWhiteSpace(item.Description) ? null
                            : new XAttribute("description", item.Description),
                        string.IsNullOrWhiteSpace(item.AuthorizationRole) ? null
                            : new XAttribute("authorizationRole", item.AuthorizationRole)))),
            new XElement(
                "Template",
                screenElement.Elements().Select(element => new XElement(element))));

        return new XDocument(new XDeclaration("1.0", "utf-8", null), root).ToString();
    }

    /// <summary>
    /// Whitespace-only values count as missing. A present value is returned untrimmed. The
    /// diagnostic points at the element, since the attribute itself may not exist.
    /// </summary>
    private static string? Required(
        XElement element,
        string name,
        ICollection<MetaMlDiagnostic> diagnostics)
    {
        var value = (string?)element.Attribute(name);
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        diagnostics.Add(CreateDiagnostic(
            "COMP010",
            $"Attribute '{name}' is required on <{element.Name.LocalName}>.",
            element));
        return null;
    }

    private static double? RequiredDouble(
        XElement element,
        string name,
        ICollection<MetaMlDiagnostic> diagnostics)
    {
        // A missing value gets only COMP010 from Required, never also COMP011.
        var text = Required(element, name, diagnostics);
        if (text == null)
        {
            return null;
        }
        // The invariant culture means "1.5" is read as a number and "1,5" is not.
        // NumberStyles.Float allows a sign, a decimal point, an exponent and surrounding
        // whitespace, so "1e3" gives 1000. Thousands separators are rejected.
        if (double.TryParse(
                text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var result) &&
            double.IsFinite(result))
        {
            return result;
        }
        diagnostics.Add(CreateDiagnostic(
            "COMP011",
            $"Attribute '{name}' must be a finite number.",
            element.Attribute(name)));
        return null;
    }

    /// <summary>
    /// Unlike Required, a present but empty attribute is not treated as missing. "" fails to parse,
    /// so it reports COMP011 and returns the fallback.
    /// </summary>
    private static double ReadOptionalDouble(
        XElement element,
        string name,
        double fallback,
        ICollection<MetaMlDiagnostic> diagnostics)
    {
        var attribute = element.Attribute(name);
        if (attribute == null)
        {
            return fallback;
        }
        if (double.TryParse(
                attribute.Value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var result) &&
            double.IsFinite(result))
        {
            return result;
        }
        diagnostics.Add(CreateDiagnostic(
            "COMP011",
            $"Attribute '{name}' must be a finite number.",
            attribute));
        return fallback;
    }

    private static int ReadOptionalInt(
        XElement element,
        string name,
        int fallback,
        ICollection<MetaMlDiagnostic> diagnostics)
    {
        var attribute = element.Attribute(name);
        if (attribute == null)
        {
            return fallback;
        }
        // NumberStyles.Integer allows only a leading sign and surrounding whitespace. "2.0", "1e2"
        // and values outside the int range fail and return the fallback with a diagnostic. Zero
        // and negative values pass.
        if (int.TryParse(
                attribute.Value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var result))
        {
            return result;
        }
        diagnostics.Add(CreateDiagnostic(
            "COMP011",
            $"Attribute '{name}' must be a whole number.",
            attribute));
        return fallback;
    }

    private static bool ReadOptionalBoolean(
        XElement element,
        string name,
        bool fallback,
        ICollection<MetaMlDiagnostic> diagnostics)
    {
        var attribute = element.Attribute(name);
        if (attribute is null)
        {
            return fallback;
        }
        // bool.TryParse ignores case and surrounding whitespace, so "True" and " false " are
        // accepted. "1", "0" and "yes" are rejected.
        if (bool.TryParse(attribute.Value, out var result))
        {
            return result;
        }

        diagnostics.Add(CreateDiagnostic(
            "COMP016",
            $"Attribute '{name}' must be true or false.",
            attribute));
        return fallback;
    }

    /// <summary>
    /// Attributes are matched by local name only, with ordinal comparison. "ID" is rejected where
    /// "id" is allowed, and an attribute in another namespace passes if its local name is on the
    /// list.
    /// </summary>
    private static void ValidateAttributes(
        XElement element,
        IEnumerable<string> names,
        ICollection<MetaMlDiagnostic> diagnostics)
    {
        var allowed = names.ToHashSet(StringComparer.Ordinal);
        // Namespace declarations are skipped, so xmlns attributes never produce COMP012.
        foreach (var attribute in element.Attributes()
                     .Where(item => !item.IsNamespaceDeclaration))
        {
            if (!allowed.Contains(attribute.Name.LocalName))
            {
                diagnostics.Add(CreateDiagnostic(
                    "COMP012",
                    $"Attribute '{attribute.Name.LocalName}' is not allowed on <{element.Name.LocalName}>.",
                    attribute));
            }
        }
    }

    /// <summary>
    /// Every diagnostic built here is an Error. Position is filled in only when the source carries
    /// line info, which holds for nodes loaded from the parsed text and not for elements built in
    /// memory.
    /// </summary>
    private static MetaMlDiagnostic CreateDiagnostic(
        string code,
        string message,
        XObject? source)
    {
        var lineInfo = source as IXmlLineInfo;
        return new MetaMlDiagnostic(
            code,
            DiagnosticSeverity.Error,
            message,
            lineInfo?.HasLineInfo() == true ? lineInfo.LineNumber : null,
            lineInfo?.HasLineInfo() == true ? lineInfo.LinePosition : null);
    }

    /// <summary>
    /// The "R" format with the invariant culture writes a double as text that parses back to the
    /// same value. For example, 0.1 is written as "0.1".
    /// </summary>
    private static string Format(double value) => value.ToString(
        "R",
        CultureInfo.InvariantCulture);

    /// <summary>
    /// The regex is source-generated, which is why the class is declared partial. Identifiers must
    /// start with an ASCII letter or underscore, followed by ASCII letters, digits, underscores or
    /// hyphens.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_-]*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex IdentifierPattern();
}
