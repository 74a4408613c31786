/*
 * Maps the project XML document to a MetaProject and back, using reflection so that each
 * definition's public settable string, bool, int, double and enum properties become camelCase
 * attributes. Parse collects diagnostics rather than stopping at the first problem: it checks
 * required attributes through Required, reports unknown elements and attributes, and converts
 * attribute text with invariant culture. It returns a project only when no error was recorded.
 * Serialize writes the same shape back through Element and always stamps the current schema
 * version.
 */
using System.Globalization;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using DrareTor.ProjectModel;

namespace DrareTor.MetaML;

/// <summary>
/// Reads and writes the project document (<c>project.xml</c>): project settings, style, folders,
/// connections, devices, project HMI variables, assets, runtime targets and navigation menus.
/// Screens, components, faceplates and tags live in their own MetaML files.
/// </summary>
/// <remarks>
/// Each definition is one element whose attributes are the definition's settable properties,
/// named in camelCase and written with invariant formatting.
/// </remarks>
public sealed class ProjectMetaMlSerializer
{
    public MetaMlParseResult<MetaProject> Parse(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var diagnostics = new List<MetaMlDiagnostic>();
        XDocument document;
        try
        {
            // Line info is kept so later diagnostics can point at their element or attribute.
            document = XDocument.Parse(source, LoadOptions.SetLineInfo);
        }
        catch (XmlException exception)
        {
            // Malformed XML yields a single diagnostic at the parser's reported position and no
            // further checks.
            return new MetaMlParseResult<MetaProject>(
                null,
                [new MetaMlDiagnostic("PROJECT001", DiagnosticSeverity.Error, exception.Message, exception.LineNumber, exception.LinePosition)]);
        }

        var root = document.Root;
        // The comparison uses a name with no namespace, so a Project root in a namespace is
        // rejected as well.
        if (root is null || root.Name != "Project")
        {
            return new MetaMlParseResult<MetaProject>(null, [Diagnostic("PROJECT002", "The document root must be <Project>.", root)]);
        }

        var schemaVersion = Required(root, "schemaVersion", diagnostics);
        // An unsupported version is recorded but parsing goes on, so the remaining problems are
        // reported in the same pass; the project is still withheld at the end.
        if (schemaVersion is not null && !ProjectSchema.IsSupported(schemaVersion))
        {
            diagnostics.Add(Diagnostic("PROJECT003", $"Schema version '{schemaVersion}' is not supported.", root));
        }

        var id = Required(root, "id", diagnostics);
        var name = Required(root, "name", diagnostics);
        // Without these three the project cannot be constructed, so the diagnostics gathered so
        // far are returned.
        if (id is null || name is null || schemaVersion is null)
        {
            return new MetaMlParseResult<MetaProject>(null, diagnostics);
        }

        var project = new MetaProject(id, name)
        {
            SchemaVersion = schemaVersion,
            SourceSchemaVersion = schemaVersion,
            DefaultScreenId = (string?)root.Attribute("defaultScreenId") ?? "main",
            CommonScreenId = ((string?)root.Attribute("commonScreenId"))!,
            DefaultNavigationMenuId = (string?)root.Attribute("defaultNavigationMenuId") ?? string.Empty
        };
        // Root attributes are checked against a fixed list because the root is not bound through
        // ApplyProperties.
        ValidateAttributes(root, ["schemaVersion", "id", "name", "defaultScreenId", "commonScreenId", "defaultNavigationMenuId"], diagnostics);

        // Sections may come in any order and may repeat; each occurrence adds to the same
        // collections.
        foreach (var section in root.Elements())
        {
            switch (section.Name.LocalName)
            {
                case "Style":
                    // Style attributes are bound onto the existing style object by property name;
                    // its Color children are read separately into the palette.
                    ApplyProperties(section, project.Style, diagnostics);
                    foreach (var color in Children(section, "Color", diagnostics))
                    {
                        ValidateAttributes(color, ["name", "value"], diagnostics);
                        // A colour lacking a name or value is reported and skipped.
                        if (Required(color, "name", diagnostics) is { } colorName && Required(color, "value", diagnostics) is { } value)
                            project.Style.Palette.Add(new ProjectColorDefinition(colorName, value));
                    }
                    break;
                case "Folders":
                    // Read builds each item from its required attributes and then binds every
                    // attribute onto it; an item missing a required attribute is reported and
                    // skipped.
                    Read(section, "Folder", project.Folders, diagnostics, e =>
                        Required(e, "id", diagnostics) is { } folderId && Required(e, "name", diagnostics) is { } folderName
                            ? new ProjectFolderDefinition(folderId, folderName, ReadEnum<ProjectFolderArea>(e, "area", diagnostics))
                            : null);
                    break;
                case "Connections":
                    Read(section, "Connection", project.Connections, diagnostics, e =>
                        Required(e, "id", diagnostics) is { } connectionId && Required(e, "name", diagnostics) is { } connectionName
                            ? new ConnectionDefinition(connectionId, connectionName, ReadEnum<TagProtocol>(e, "protocol", diagnostics))
                            : null);
                    break;
                case "Devices":
                    Read(section, "Device", project.Devices, diagnostics, e =>
                        Required(e, "id", diagnostics) is { } deviceId && Required(e, "name", diagnostics) is { } deviceName
                            ? new DeviceDefinition(deviceId, deviceName)
                            : null);
                    break;
                case "HmiVariables":
                    foreach (var variable in Children(section, "Variable", diagnostics))
                    {
                        // Variables are mapped by hand against a fixed attribute list instead of
                        // through reflection, and always get project scope.
                        ValidateAttributes(variable, ["id", "name", "description", "type", "initial", "persistent"], diagnostics);
                        var variableId = Required(variable, "id", diagnostics);
                        var variableName = Required(variable, "name", diagnostics);
                        if (variableId is null || variableName is null) continue;
                        // An absent description or initial value becomes empty; an absent
                        // persistent attribute reads as false, and an unparsable one is reported
                        // and also reads as false.
                        project.HmiVariables.Add(new HmiVariableDefinition
                        {
                            Id = variableId,
                            Name = variableName,
                            Description = (string?)variable.Attribute("description") ?? string.Empty,
                            DataType = ReadEnum<HmiVariableType>(variable, "type", diagnostics),
                            InitialValue = (string?)variable.Attribute("initial") ?? string.Empty,
                            Persistent = (bool?)Convert(variable.Attribute("persistent"), typeof(bool), diagnostics) ?? false,
                            Scope = HmiVariableScope.Project
                        });
                    }
                    break;
                case "Assets":
                    // An asset without a name attribute takes its id as its name.
                    Read(section, "Asset", project.Assets, diagnostics, e =>
                        Required(e, "id", diagnostics) is { } assetId && Required(e, "relativePath", diagnostics) is { } relativePath
                            ? new ProjectAssetDefinition(assetId, (string?)e.Attribute("name") ?? assetId, ReadEnum<ProjectAssetKind>(e, "kind", diagnostics), relativePath)
                            : null);
                    break;
                case "RuntimeTargets":
                    Read(section, "RuntimeTarget", project.RuntimeTargets, diagnostics, e =>
                        Required(e, "id", diagnostics) is { } targetId && Required(e, "name", diagnostics) is { } targetName
                            ? new RuntimeTargetDefinition(targetId, targetName)
                            : null);
                    break;
                case "NavigationMenus":
                    Read(section, "NavigationMenu", project.NavigationMenus, diagnostics, e =>
                    {
                        if (Required(e, "id", diagnostics) is not { } menuId || Required(e, "name", diagnostics) is not { } menuName) return null;
                        var menu = new NavigationMenuDefinition(menuId, menuName);
                        // Menu items are read the same way; an item needs only an id, and a
                        // missing name becomes empty.
                        Read(e, "Item", menu.Items, diagnostics, item =>
                            Required(item, "id", diagnostics) is { } itemId
                                ? new NavigationItemDefinition(itemId, (string?)item.Attribute("name") ?? string.Empty, ReadEnum<NavigationItemKind>(item, "kind", diagnostics))
                                : null);
                        return menu;
                    });
                    break;
                default:
                    diagnostics.Add(Diagnostic("PROJECT005", $"Element <{section.Name.LocalName}> is not supported inside <Project>.", section));
                    break;
            }
        }

        // Every diagnostic built in this class has Error severity, so a project is returned only
        // when none were recorded; otherwise the result carries the diagnostics and a null
        // project.
        return diagnostics.Any(item => item.Severity == DiagnosticSeverity.Error)
            ? new MetaMlParseResult<MetaProject>(null, diagnostics)
            : new MetaMlParseResult<MetaProject>(project, diagnostics);
    }

    public string Serialize(MetaProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        // The current schema version is written whatever version the project was read from.
        var root = new XElement("Project",
            new XAttribute("schemaVersion", ProjectSchema.CurrentVersion),
            new XAttribute("id", project.Id),
            new XAttribute("name", project.Name),
            new XAttribute("defaultScreenId", project.DefaultScreenId));
        // Blank optional screen and menu ids are left out rather than written empty.
        if (!string.IsNullOrWhiteSpace(project.CommonScreenId)) root.Add(new XAttribute("commonScreenId", project.CommonScreenId));
        if (!string.IsNullOrWhiteSpace(project.DefaultNavigationMenuId)) root.Add(new XAttribute("defaultNavigationMenuId", project.DefaultNavigationMenuId));

        var style = Element("Style", project.Style);
        style.Add(project.Style.Palette.Select(color => new XElement("Color", new XAttribute("name", color.Name), new XAttribute("value", color.Value))));
        root.Add(style);
        root.Add(new XElement("Folders", project.Folders.Select(item => Element("Folder", item))));
        root.Add(new XElement("Connections", project.Connections.Select(item => Element("Connection", item))));
        root.Add(new XElement("Devices", project.Devices.Select(item => Element("Device", item))));
        // Variables mirror the hand-written mapping in Parse: a blank description is omitted and
        // Scope is not written.
        root.Add(new XElement("HmiVariables", project.HmiVariables.Select(variable => new XElement("Variable",
            new XAttribute("id", variable.Id),
            new XAttribute("name", variable.Name),
            string.IsNullOrWhiteSpace(variable.Description) ? null : new XAttribute("description", variable.Description),
            new XAttribute("type", variable.DataType),
            new XAttribute("initial", variable.InitialValue ?? string.Empty),
            new XAttribute("persistent", variable.Persistent)))));
        root.Add(new XElement("Assets", project.Assets.Select(item => Element("Asset", item))));
        root.Add(new XElement("RuntimeTargets", project.RuntimeTargets.Select(item => Element("RuntimeTarget", item))));
        root.Add(new XElement("NavigationMenus", project.NavigationMenus.Select(menu =>
        {
            var element = Element("NavigationMenu", menu);
            element.Add(menu.Items.Select(item => Element("Item", item)));
            return element;
        })));
        return new XDocument(new XDeclaration("1.0", "utf-8", null), root).ToString();
    }

    /// <summary>
    /// A null from create skips the element; the factories here return null only after Required has
    /// reported a missing attribute.
    /// </summary>
    private static void Read<T>(
        XElement section,
        string elementName,
        ICollection<T> target,
        ICollection<MetaMlDiagnostic> diagnostics,
        Func<XElement, T?> create) where T : class
    {
        foreach (var element in Children(section, elementName, diagnostics))
        {
            var item = create(element);
            if (item is null) continue;
            ApplyProperties(element, item, diagnostics);
            target.Add(item);
        }
    }

    /// <summary>
    /// Lazy iterator: diagnostics for foreign child elements are added only as the sequence is
    /// enumerated, which every caller here does in full.
    /// </summary>
    private static IEnumerable<XElement> Children(XElement section, string elementName, ICollection<MetaMlDiagnostic> diagnostics)
    {
        foreach (var element in section.Elements())
        {
            if (element.Name.LocalName == elementName) yield return element;
            else diagnostics.Add(Diagnostic("PROJECT006", $"Element <{element.Name.LocalName}> is not supported inside <{section.Name.LocalName}>.", element));
        }
    }

    /// <summary>
    /// Writes each non-null scalar property as an attribute; XAttribute writes a bool as "true" or
    /// "false" and an enum by its member name, both of which Convert reads back.
    /// </summary>
    private static XElement Element(string name, object item)
    {
        var element = new XElement(name);
        foreach (var property in ScalarProperties(item.GetType()))
        {
            var value = property.GetValue(item);
            if (value is not null) element.Add(new XAttribute(AttributeName(property), value));
        }
        return element;
    }

    /// <summary>Sets each attribute on the property of the same name; unknown attributes are errors.</summary>
    private static void ApplyProperties(XElement element, object target, ICollection<MetaMlDiagnostic> diagnostics)
    {
        // Attribute names are matched ordinally, so the case must match the camelCase name
        // exactly, e.g. "DefaultScreenId" is rejected.
        var properties = ScalarProperties(target.GetType()).ToDictionary(AttributeName, StringComparer.Ordinal);
        foreach (var attribute in element.Attributes().Where(item => !item.IsNamespaceDeclaration))
        {
            if (!properties.TryGetValue(attribute.Name.LocalName, out var property))
            {
                diagnostics.Add(Diagnostic("PROJECT004", $"Attribute '{attribute.Name.LocalName}' is not allowed on <{element.Name.LocalName}>.", attribute));
                continue;
            }
            // Nullable properties are converted as their underlying type; a value that fails
            // conversion leaves the property at its current value.
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (Convert(attribute, type, diagnostics) is { } value) property.SetValue(target, value);
        }
    }

    private static object? Convert(XAttribute? attribute, Type type, ICollection<MetaMlDiagnostic> diagnostics)
    {
        // An absent attribute gives null with no diagnostic, which callers treat as "use the
        // default".
        if (attribute is null) return null;
        var text = attribute.Value;
        // Each branch yields null on failure: bool accepts true or false in any case, numbers use
        // invariant culture, a double must be finite so "NaN" fails, and enum text is matched
        // case-insensitively but must name a defined value, so "7" fails unless a member equals 7.
        object? value = type switch
        {
            _ when type == typeof(string) => text,
            _ when type == typeof(bool) => bool.TryParse(text, out var flag) ? flag : null,
            _ when type == typeof(int) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer) ? integer : null,
            _ when type == typeof(double) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) ? number : null,
            _ when type.IsEnum => Enum.TryParse(type, text, true, out var member) && Enum.IsDefined(type, member!) ? member : null,
            _ => null
        };
        if (value is null)
            diagnostics.Add(Diagnostic("PROJECT007", $"Attribute '{attribute.Name.LocalName}' has unsupported value '{text}'.", attribute));
        return value;
    }

    /// <summary>
    /// Falls back to the enum's default value, with a diagnostic only when the attribute was
    /// present but invalid.
    /// </summary>
    private static T ReadEnum<T>(XElement element, string name, ICollection<MetaMlDiagnostic> diagnostics) where T : struct, System.Enum
        => Convert(element.Attribute(name), typeof(T), diagnostics) is T value ? value : default;

    /// <summary>
    /// Only public readable instance properties with a public setter, no index parameters and a
    /// string, bool, int, double or enum type, nullable or not, are read and written.
    /// </summary>
    private static IEnumerable<PropertyInfo> ScalarProperties(Type type)
        => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead && property.SetMethod is { IsPublic: true } && property.GetIndexParameters().Length == 0)
            .Where(property => (Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType) is var t
                && (t == typeof(string) || t == typeof(bool) || t == typeof(int) || t == typeof(double) || t.IsEnum));

    /// <summary>
    /// Lower-cases only the first character, e.g. RelativePath becomes relativePath.
    /// </summary>
    private static string AttributeName(PropertyInfo property)
        => char.ToLowerInvariant(property.Name[0]) + property.Name[1..];

    /// <summary>
    /// A whitespace-only value counts as missing.
    /// </summary>
    private static string? Required(XElement element, string name, ICollection<MetaMlDiagnostic> diagnostics)
    {
        var value = (string?)element.Attribute(name);
        if (!string.IsNullOrWhiteSpace(value)) return value;
        diagnostics.Add(Diagnostic("PROJECT008", $"Attribute '{name}' is required on <{element.Name.LocalName}>.", element));
        return null;
    }

    /// <summary>
    /// Used where attributes are not bound through reflection, to report any name outside the
    /// allowed list.
    /// </summary>
    private static void ValidateAttributes(XElement element, IEnumerable<string> names, ICollection<MetaMlDiagnostic> diagnostics)
    {
        var allowed = names.ToHashSet(StringComparer.Ordinal);
        foreach (var attribute in element.Attributes().Where(item => !item.IsNamespaceDeclaration && !allowed.Contains(item.Name.LocalName)))
            diagnostics.Add(Diagnostic("PROJECT004", $"Attribute '{attribute.Name.LocalName}' is not allowed on <{element.Name.LocalName}>.", attribute));
    }

    private static MetaMlDiagnostic Diagnostic(string code, string message, XObject? source)
    {
        // XObject implements IXmlLineInfo; positions exist because Parse loads with SetLineInfo,
        // and a null source gives a diagnostic without a position.
        IXmlLineInfo? info = source;
        var hasLineInfo = info is not null && info.HasLineInfo();
        return new MetaMlDiagnostic(code, DiagnosticSeverity.Error, message, hasLineInfo ? info!.LineNumber : null, hasLineInfo ? info!.LinePosition : null);
    }
}
