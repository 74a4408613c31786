/*
 * Converts between MetaML XML text and a ScreenDefinition. Parse loads the text with line info,
 * checks the <Screen> root and its attributes, and reads root values with defaults. It then reads
 * the optional <Layers>, hands each known section to its own parser, and treats every other child
 * element as a node. Finally it runs ProjectModelValidator, and any Error diagnostic yields a null
 * result while all diagnostics are still returned. Serialize runs the same validator first and
 * throws on errors, then writes attributes, sorted layers, sections in a fixed order and nodes.
 */
using System.Xml;
using System.Xml.Linq;
using DrareTor.ProjectModel;

namespace DrareTor.MetaML;

/// <summary>
/// Reads and writes screen documents using the MetaML format.
/// </summary>
public sealed partial class ScreenMetaMlSerializer
{
    public MetaMlParseResult<ScreenDefinition> Parse(string source)
    {
        ArgumentNullException.ThrowIfNull(source);

        var diagnostics = new List<MetaMlDiagnostic>();
        XDocument document;
        try
        {
            // SetLineInfo keeps line and column positions on the loaded elements and attributes,
            // which are what later diagnostics are created from.
            document = XDocument.Parse(source, LoadOptions.SetLineInfo);
        }
        catch (XmlException exception)
        {
            // A syntax error stops parsing at once: it becomes METAML001 with the exception's own
            // line and column, and no model is built.
            diagnostics.Add(new MetaMlDiagnostic(
                "METAML001",
                DiagnosticSeverity.Error,
                exception.Message,
                exception.LineNumber,
                exception.LinePosition,
                null));
            return new MetaMlParseResult<ScreenDefinition>(null, diagnostics);
        }

        var root = document.Root;
        // The string converts to an XName with no namespace, so a root named Screen in any
        // namespace also fails this check.
        if (root == null || root.Name != "Screen")
        {
            diagnostics.Add(CreateDiagnostic(
                "METAML002",
                DiagnosticSeverity.Error,
                "The document root must be <Screen>.",
                root));
            return new MetaMlParseResult<ScreenDefinition>(null, diagnostics);
        }

        // The list matches the root attributes read below, so adding a new root attribute means
        // adding its name here too.
        ValidateAttributes(root, [
            "schemaVersion", "id", "name", "description", "folderId", "kind", "width", "height",
            "grid", "background", "gradientStart", "gradientEnd", "gradientAngle", "borderColor",
            "borderWidth", "cornerRadius"
        ], diagnostics);

        var schemaVersion = ReadRequiredString(root, "schemaVersion", diagnostics);
        // Only a present value is checked; a missing one is left to ReadRequiredString.
        if (schemaVersion is not null && !ProjectSchema.IsSupported(schemaVersion))
        {
            diagnostics.Add(CreateDiagnostic(
                "METAML003",
                DiagnosticSeverity.Error,
                $"Schema version '{schemaVersion}' is not supported. Expected '1.0'.",
                root));
        }

        var id = ReadRequiredString(root, "id", diagnostics);
        // The name falls back to the id, and it stays null only when the id is missing too.
        var name = ReadOptionalString(root, "name") ?? id;
        var kindText = ReadOptionalString(root, "kind") ?? nameof(ScreenKind.Standard);
        var width = ReadRequiredDouble(root, "width", diagnostics);
        var height = ReadRequiredDouble(root, "height", diagnostics);
        var grid = ReadOptionalDouble(root, "grid", diagnostics) ?? 10;
        var background = ReadOptionalString(root, "background") ?? "#15212A";
        var gradientStart = ReadOptionalString(root, "gradientStart");
        var gradientEnd = ReadOptionalString(root, "gradientEnd");
        var gradientAngle = ReadOptionalDouble(root, "gradientAngle", diagnostics) ?? 90d;
        var borderColor = ReadOptionalString(root, "borderColor") ?? "#3D4A5D";
        var borderWidth = ReadOptionalDouble(root, "borderWidth", diagnostics) ?? 0d;
        var cornerRadius = ReadOptionalDouble(root, "cornerRadius", diagnostics) ?? 0d;

        // Matching ignores case. On failure kind keeps its default value, but the error recorded
        // here makes the final check return no screen.
        if (!Enum.TryParse<ScreenKind>(kindText, ignoreCase: true, out var kind))
        {
            diagnostics.Add(CreateDiagnostic(
                "METAML017",
                DiagnosticSeverity.Error,
                $"Screen kind '{kindText}' is not supported.",
                root.Attribute("kind")));
        }

        // Parsing goes on after schema or kind errors so that all root problems are reported
        // together; it stops early only when a constructor argument is missing.
        if (id is null || name is null || width is null || height is null)
        {
            return new MetaMlParseResult<ScreenDefinition>(null, diagnostics);
        }

        var screen = new ScreenDefinition(id, name, width.Value, height.Value)
        {
            Description = ReadOptionalString(root, "description") ?? string.Empty,
            FolderId = ReadOptionalString(root, "folderId"),
            Kind = kind,
            GridSize = grid,
            BackgroundColor = background,
            GradientStart = gradientStart,
            GradientEnd = gradientEnd,
            GradientAngle = gradientAngle,
            BorderColor = borderColor,
            BorderWidth = borderWidth,
            CornerRadius = cornerRadius
        };

        // Only direct children named Layers count; a second one is reported and ignored.
        var layerElements = root.Elements("Layers").ToArray();
        if (layerElements.Length > 1)
        {
            diagnostics.Add(CreateDiagnostic(
                "METAML018",
                DiagnosticSeverity.Error,
                "A screen can contain at most one <Layers> element.",
                layerElements[1]));
        }

        if (layerElements.Length == 1)
        {
            ValidateAttributes(layerElements[0], [], diagnostics);
            // The document's layer list replaces whatever layers the new ScreenDefinition starts
            // with; when no <Layers> element exists, those starting layers are kept.
            screen.Layers.Clear();
            foreach (var layerElement in layerElements[0].Elements())
            {
                if (layerElement.Name != "Layer")
                {
                    diagnostics.Add(CreateDiagnostic(
                        "METAML019",
                        DiagnosticSeverity.Error,
                        $"Element <{layerElement.Name.LocalName}> is not supported inside <Layers>.",
                        layerElement));
                    continue;
                }

                ValidateAttributes(layerElement, ["id", "name", "order", "visible", "locked"], diagnostics);
                var layerId = ReadRequiredString(layerElement, "id", diagnostics);
                var layerName = ReadRequiredString(layerElement, "name", diagnostics);
                if (layerId is not null && layerName is not null)
                {
                    // The initializer runs before Add, so a missing order becomes the count of
                    // layers accepted so far. For example, layers A, one with no id, then B give A
                    // order 0 and B order 1.
                    screen.Layers.Add(new ScreenLayerDefinition(layerId, layerName)
                    {
                        Order = ReadOptionalInt(layerElement, "order", diagnostics)
                            ?? screen.Layers.Count,
                        Visible = ReadOptionalBool(layerElement, "visible", diagnostics) ?? true,
                        Locked = ReadOptionalBool(layerElement, "locked", diagnostics) ?? false
                    });
                }
            }
        }

        // Each section parser fills the matching collection on the screen; the variables parser
        // also receives the screen id.
        ParseHmiVariables(root, screen.HmiVariables, screen.Id, diagnostics);
        ParsePopupOptions(root, screen.PopupOptions, diagnostics);
        ParseScreenParameters(root, screen.Parameters, diagnostics);
        ParseEventHandlers(root, screen.EventHandlers, diagnostics);
        ParseProcessConnections(root, screen.Connections, diagnostics);
        ParseEditorWorkspace(root, screen.EditorWorkspace, diagnostics);

        // Every child not named here, including unknown element names, goes to ParseNode. A new
        // section name must be added to this list, or it would be parsed as a node.
        foreach (var nodeElement in root.Elements().Where(element =>
                     element.Name != "Layers" &&
                     element.Name != "HmiVariables" &&
                     element.Name != "PopupOptions" &&
                     element.Name != "Parameters" &&
                     element.Name != "Events" &&
                     element.Name != "ProcessConnections" &&
                     element.Name != "EditorWorkspace"))
        {
            var node = ParseNode(nodeElement, diagnostics);
            if (node is not null)
            {
                screen.Nodes.Add(node);
            }
        }

        // Model diagnostics have no position, so line and column are null and the object id
        // identifies the source instead.
        foreach (var modelDiagnostic in ProjectModelValidator.Validate(screen))
        {
            diagnostics.Add(new MetaMlDiagnostic(
                modelDiagnostic.Code,
                modelDiagnostic.Severity,
                modelDiagnostic.Message,
                null,
                null,
                modelDiagnostic.ObjectId));
        }

        // Any Error drops the screen, while warnings and other diagnostics are still returned with
        // it.
        return diagnostics.Any(item => item.Severity == DiagnosticSeverity.Error)
            ? new MetaMlParseResult<ScreenDefinition>(null, diagnostics)
            : new MetaMlParseResult<ScreenDefinition>(screen, diagnostics);
    }

    public string Serialize(ScreenDefinition screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        // Only Error results block serialization; the exception carries the first error's message.
        var validationError = ProjectModelValidator.Validate(screen)
            .FirstOrDefault(item => item.Severity == DiagnosticSeverity.Error);
        if (validationError is not null)
        {
            throw new InvalidOperationException("Cannot serialize an invalid screen: " + validationError.Message);
        }

        // The schema version is always written as 1.0, kind is written as its enum name, and
        // numbers go through FormatNumber.
        var element = new XElement("Screen",
            new XAttribute("schemaVersion", "1.0"),
            new XAttribute("id", screen.Id),
            new XAttribute("name", screen.Name),
            new XAttribute("kind", screen.Kind),
            new XAttribute("width", FormatNumber(screen.DesignWidth)),
            new XAttribute("height", FormatNumber(screen.DesignHeight)),
            new XAttribute("grid", FormatNumber(screen.GridSize)),
            new XAttribute("background", screen.BackgroundColor),
            new XAttribute("gradientAngle", FormatNumber(screen.GradientAngle)),
            new XAttribute("borderColor", screen.BorderColor),
            new XAttribute("borderWidth", FormatNumber(screen.BorderWidth)),
            new XAttribute("cornerRadius", FormatNumber(screen.CornerRadius)));

        // Empty or whitespace descriptions are omitted, which Parse reads back as an empty string.
        if (!string.IsNullOrWhiteSpace(screen.Description))
        {
            element.Add(new XAttribute("description", screen.Description));
        }

        if (!string.IsNullOrWhiteSpace(screen.FolderId))
        {
            element.Add(new XAttribute("folderId", screen.FolderId));
        }

        // The gradient is written only when both ends are set; a single end on its own is not
        // written.
        if (!string.IsNullOrWhiteSpace(screen.GradientStart) && !string.IsNullOrWhiteSpace(screen.GradientEnd))
        {
            element.Add(
                new XAttribute("gradientStart", screen.GradientStart),
                new XAttribute("gradientEnd", screen.GradientEnd));
        }

        // <Layers> is always emitted, even when empty. Sorting by Order and then by ordinal Id
        // gives the same output for the same layers, and XAttribute writes the booleans as
        // lowercase true and false.
        element.Add(new XElement("Layers", screen.Layers
            .OrderBy(layer => layer.Order)
            .ThenBy(layer => layer.Id, StringComparer.Ordinal)
            .Select(layer => new XElement(
                "Layer",
                new XAttribute("id", layer.Id),
                new XAttribute("name", layer.Name),
                new XAttribute("order", layer.Order),
                new XAttribute("visible", layer.Visible),
                new XAttribute("locked", layer.Locked)))));

        SerializeHmiVariables(element, screen.HmiVariables);
        SerializePopupOptions(element, screen);
        SerializeScreenParameters(element, screen.Parameters);
        SerializeEventHandlers(element, screen.EventHandlers);
        SerializeProcessConnections(element, screen.Connections);
        SerializeEditorWorkspace(element, screen.EditorWorkspace);
        // Nodes come after all sections, in list order. Parse accepts node elements in any
        // position among the sections.
        foreach (var node in screen.Nodes)
        {
            element.Add(SerializeNode(node));
        }

        // ToString returns the document with default indented formatting.
        return new XDocument(new XDeclaration("1.0", "utf-8", null), element).ToString();
    }
}
