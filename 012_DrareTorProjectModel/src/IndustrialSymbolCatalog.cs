/*
 * Holds a fixed, in-memory catalogue of industrial symbols drawn on a 100-unit path grid, each
 * with Russian and English names and categories, a default size and layered path data. The static
 * table is built once through the helper S, which turns the body, accent and detail paths into
 * layer definitions. Find looks up a symbol by exact id. CreateNode uses that lookup to build a
 * new path vector node with the symbol's size, its path and fixed default colours. The catalogue
 * itself is read-only.
 */
namespace DrareTor.ProjectModel;

/// <summary>
/// Neutral 100×100 path symbols. The palette sets Fill on the Body layer and Stroke on Detail/Accent layers.
/// Every placed instance remains a normal vector object with grouping, z-order, bindings and actions.
/// </summary>
public static class IndustrialSymbolCatalog
{
    /// <summary>
    /// Arguments follow S's order: id, Russian name, English name, Russian category, English
    /// category, body path, default width, default height, then the optional detail path, accent
    /// path and body-fill flag. Entries that pass false for the last argument, such as the open
    /// tank and the electrical symbols, have an unfilled body.
    /// </summary>
    private static readonly IReadOnlyList<IndustrialSymbolDefinition> Items =
    [
        S("pipe.horizontal","Горизонтальный трубопровод","Horizontal pipe","Трубопроводы","Pipes","M4 42H96V58H4Z",100,36,"M4 42H96 M4 58H96"),
        S("pipe.vertical","Вертикальный трубопровод","Vertical pipe","Трубопроводы","Pipes","M42 4H58V96H42Z",36,100,"M42 4V96 M58 4V96"),
        S("pipe.elbow","Отвод 90°","90° elbow","Трубопроводы","Pipes","M4 42H42V96H58V58H96V42Z",100,100,"M4 42H42V96 M58 96V58H96"),
        S("pipe.tee","Тройник","Tee","Трубопроводы","Pipes","M4 42H42V4H58V42H96V58H58V96H42V58H4Z",100,100,"M4 42H42V4 M58 4V42H96 M96 58H58V96 M42 96V58H4"),
        S("pipe.cross","Крестовина","Pipe cross","Трубопроводы","Pipes","M42 4H58V42H96V58H58V96H42V58H4V42H42Z",100,100,"M42 4V42H4 M58 4V42H96 M96 58H58V96 M42 96V58H4"),
        S("pipe.reducer","Переход","Reducer","Трубопроводы","Pipes","M4 36L96 44V56L4 64Z",120,48,"M4 36L96 44 M96 56L4 64"),
        S("pipe.flange","Фланец","Flange","Трубопроводы","Pipes","M4 44H38V24H48V44H52V24H62V44H96V56H62V76H52V56H48V76H38V56H4Z",100,72,"M4 44H38 M62 44H96 M4 56H38 M62 56H96"),
        S("valve.gate","Задвижка","Gate valve","Арматура","Valves","M4 44H20L50 22L80 44H96V56H80L50 78L20 56H4Z",120,90,"M50 22V10 M36 10H64","M44 34H56V66H44Z"),
        S("valve.ball","Шаровой кран","Ball valve","Арматура","Valves","M4 44H20L36 28H64L80 44H96V56H80L64 72H36L20 56H4Z",120,90,"M50 28V10 M50 10H76","M36 28H64V72H36Z"),
        S("valve.butterfly","Дисковый затвор","Butterfly valve","Арматура","Valves","M4 44H20L44 24V76L20 56H4Z M96 44H80L56 24V76L80 56H96Z",120,90,"M50 24V8 M36 8H64","M44 28H56V72H44Z"),
        S("valve.check","Обратный клапан","Check valve","Арматура","Valves","M4 44H22L62 22V44H96V56H62V78L22 56H4Z",120,90,"M62 22V78","M25 31L58 50L25 69Z"),
        S("valve.control","Регулирующий клапан","Control valve","Арматура","Valves","M4 60H20L50 36L80 60H96V72H80L50 96L20 72H4Z",120,110,"M50 36V20 M36 8H64V20H36Z","M43 49H57V83H43Z"),
        S("valve.solenoid","Электромагнитный клапан","Solenoid valve","Арматура","Valves","M4 56H20L50 32L80 56H96V68H80L50 92L20 68H4Z",120,100,"M50 32V24 M40 8H72V24H40Z","M44 44H56V80H44Z"),
        S("pump.centrifugal","Центробежный насос","Centrifugal pump","Насосы","Pumps","M8 50a38 38 0 1 0 76 0a38 38 0 1 0-76 0Z M84 44H96V56H84Z",110,100,"M8 44H2V56H8 M46 50C58 30 73 31 84 40","M46 50L82 30V70Z"),
        S("pump.dosing","Дозировочный насос","Dosing pump","Насосы","Pumps","M10 22H66V78H10Z M66 36H86V64H66Z M86 44H96V56H86Z",120,95,"M26 22V10H50V22 M22 36H54 M22 50H54 M22 64H54","M72 42H82V58H72Z"),
        S("pump.vertical","Вертикальный насос","Vertical pump","Насосы","Pumps","M28 12H72V38H28Z M16 62a34 34 0 1 0 68 0a34 34 0 1 0-68 0Z",80,120,"M46 4H54V12 M46 38V48 M46 96V100","M50 62L78 46V78Z"),
        S("tank.vertical","Вертикальная ёмкость","Vertical tank","Ёмкости","Tanks","M22 14Q22 4 34 4H66Q78 4 78 14V86Q78 96 66 96H34Q22 96 22 86Z",80,120,"M22 27H78 M22 73H78","M28 58H72V82H28Z"),
        S("tank.horizontal","Горизонтальная ёмкость","Horizontal tank","Ёмкости","Tanks","M18 22H82Q96 22 96 50Q96 78 82 78H18Q4 78 4 50Q4 22 18 22Z",130,80,"M18 22V78 M82 22V78 M24 78L18 92 M76 78L82 92","M24 54H76V72H24Z"),
        S("tank.open","Открытая ёмкость","Open tank","Ёмкости","Tanks","M16 12V92H84V12",80,110,"M16 82H84 M24 58H76V82H24","",false),
        S("tank.silo","Силос","Silo","Ёмкости","Tanks","M22 8H78V66L58 90V98H42V90L22 66Z",80,120,"M22 24H78 M42 90H58","M28 42H72V65L56 82H44L28 65Z"),
        S("sensor.pressure","Датчик давления","Pressure sensor","Датчики","Sensors","M10 46a40 40 0 1 0 80 0a40 40 0 1 0-80 0Z",88,110,"M50 86V98 M50 46L70 30 M30 65A28 28 0 0 1 72 29","M45 41a5 5 0 1 0 10 0a5 5 0 1 0-10 0Z"),
        S("sensor.temperature","Датчик температуры","Temperature sensor","Датчики","Sensors","M42 14a8 8 0 1 0 16 0a8 8 0 1 0-16 0Z M42 14H58V72H42Z M30 78a20 20 0 1 0 40 0a20 20 0 1 0-40 0Z",60,120,"M50 22V78","M43 78a7 7 0 1 0 14 0a7 7 0 1 0-14 0Z M47 30H53V78H47Z"),
        S("sensor.flow","Расходомер","Flow meter","Датчики","Sensors","M4 44H12a38 38 0 1 0 76 0H96V56H88a38 38 0 1 0-76 0H4Z",110,100,"M27 50H69 M57 38L71 50L57 62","M43 43H56V57H43Z"),
        S("sensor.level","Датчик уровня","Level sensor","Датчики","Sensors","M24 8H76V82H24Z",76,120,"M32 65H68 M50 82V98 M12 36H24 M76 36H88","M30 50H70V76H30Z",false),
        S("sensor.generic","Универсальный датчик","Generic sensor","Датчики","Sensors","M10 46a40 40 0 1 0 80 0a40 40 0 1 0-80 0Z",88,110,"M50 86V98 M32 46H68 M50 28V64","M44 40H56V52H44Z"),
        S("drive.motor","Электродвигатель","Electric motor","Приводы","Drives","M8 22H70Q90 22 90 50Q90 78 70 78H8Z M90 42H98V58H90Z",120,80,"M8 22V78 M24 34V66 M38 34V66","M52 36H68V64H52Z"),
        S("drive.fan","Вентилятор","Fan","Приводы","Drives","M8 50a42 42 0 1 0 84 0a42 42 0 1 0-84 0Z",100,100,"M50 50a5 5 0 1 0 10 0a5 5 0 1 0-10 0Z","M50 50C26 44 22 26 40 16C55 25 58 38 50 50 M50 50C56 26 74 22 84 40C75 55 62 58 50 50 M50 50C74 56 78 74 60 84C45 75 42 62 50 50 M50 50C44 74 26 78 16 60C25 45 38 42 50 50Z"),
        S("drive.compressor","Компрессор","Compressor","Приводы","Drives","M8 50a40 40 0 1 0 80 0a40 40 0 1 0-80 0Z M88 44H98V56H88Z",115,100,"M18 68L82 32V68L18 32Z","M44 43H56V57H44Z"),
        S("electric.breaker","Автоматический выключатель","Circuit breaker","Электрика","Electrical","M28 24H72V76H28Z",60,120,"M50 4V24 M50 76V96 M34 30L66 70","M28 24H72V36H28Z",false),
        S("electric.contactor","Контактор","Contactor","Электрика","Electrical","M16 22H84V78H16Z",80,120,"M32 35H68 M32 50H68 M32 65H68 M50 4V22 M50 78V96","M22 28H30V72H22Z",false),
        S("electric.transformer","Трансформатор","Transformer","Электрика","Electrical","M16 50a22 22 0 1 0 44 0a22 22 0 1 0-44 0Z M40 50a22 22 0 1 0 44 0a22 22 0 1 0-44 0Z",120,80,"M4 50H16 M84 50H96","",false),
        S("electric.ground","Заземление","Ground","Электрика","Electrical","M50 6V52 M20 52H80 M30 66H70 M40 80H60",70,100,"","",false),
        S("equipment.filter","Фильтр","Filter","Оборудование","Equipment","M4 44H18L34 20H66L82 44H96V56H82L66 80H34L18 56H4Z",120,90,"M34 20L66 80 M66 20L34 80","M43 40H57V60H43Z"),
        S("equipment.heat-exchanger","Теплообменник","Heat exchanger","Оборудование","Equipment","M10 18H90V82H10Z",120,90,"M20 68C32 24 44 76 56 32C68 2 78 68 88 32 M4 44H10 M90 56H96","",false),
        S("equipment.beacon","Сигнальная колонна","Signal tower","Оборудование","Equipment","M30 8H70V70H30Z M22 70H78V84H22Z M44 84H56V98H44Z",70,120,"M30 30H70 M30 50H70","M34 12H66V28H34Z M34 34H66V48H34Z M34 54H66V66H34Z"),
        S("equipment.support","Опора трубопровода","Pipe support","Оборудование","Equipment","M4 18H96V30H4Z M24 30H34V78H24Z M66 30H76V78H66Z M12 78H88V90H12Z",110,90,"M12 84H88"),
        S("equipment.nozzle","Штуцер","Nozzle","Оборудование","Equipment","M4 42H54V28H72V72H54V58H4Z M72 20H86V80H72Z M86 44H96V56H86Z",110,80,"M54 28V72 M72 20V80")
    ];

    /// <summary>
    /// Exposes the same list instance in its declaration order, which is the catalogue order
    /// callers see.
    /// </summary>
    public static IReadOnlyList<IndustrialSymbolDefinition> All => Items;
    /// <summary>
    /// Ids are compared ordinally and with case, so "Pipe.Horizontal" finds nothing, while
    /// "pipe.horizontal" finds the horizontal pipe. A linear scan is used, and the first match is
    /// returned.
    /// </summary>
    public static IndustrialSymbolDefinition? Find(string id) => Items.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal));
    public static VectorGraphicNode CreateNode(string symbolId, string nodeId)
    {
        // An unknown id throws instead of producing an empty node. The nodeId argument is passed
        // through without any check.
        var definition = Find(symbolId) ?? throw new ArgumentException($"Unknown industrial symbol '{symbolId}'.", nameof(symbolId));
        // The node's Width and Height come from the symbol's default size, while the path view box
        // stays 100 by 100, so the path is scaled to that box. A symbol whose body is not filled
        // gets "none" as its fill; the others get one fixed colour. Stroke settings are the same
        // for every symbol. The node is named with the Russian display name.
        return new VectorGraphicNode(nodeId, VectorGraphicKind.Path)
        {
            Width = definition.DefaultWidth,
            Height = definition.DefaultHeight,
            PathData = definition.PathData,
            PathViewBoxWidth = 100,
            PathViewBoxHeight = 100,
            FillEnabled = definition.FillEnabled,
            Fill = definition.FillEnabled ? "#263A5B" : "none",
            StrokeEnabled = true,
            Stroke = "#6AA7FF",
            StrokeWidth = 2,
            LineCap = "Round",
            LineJoin = "Round",
            Name = definition.DisplayNameRu
        };
    }

    /// <summary>
    /// Only the id, names, categories, body path and size are required. Detail and accent are
    /// optional and default to empty, and the body is filled by default.
    /// </summary>
    private static IndustrialSymbolDefinition S(string id, string ru, string en, string categoryRu, string categoryEn, string body, double width, double height, string detail = "", string accent = "", bool fill = true)
    {
        // The body layer is always first, and its fill flag comes from the fill parameter.
        var layers = new List<IndustrialSymbolLayerDefinition> { new(IndustrialSymbolLayerRole.Body, body, fill) };
        // Accent is added before detail even though detail comes first in the parameter list. A
        // symbol with both therefore has the layer order Body, Accent, Detail. Accent layers are
        // always filled.
        if (!string.IsNullOrWhiteSpace(accent)) layers.Add(new(IndustrialSymbolLayerRole.Accent, accent, true));
        // Detail layers are never filled, so they draw as lines only. Blank or whitespace-only
        // paths are skipped, so electric.ground ends up with a body layer alone.
        if (!string.IsNullOrWhiteSpace(detail)) layers.Add(new(IndustrialSymbolLayerRole.Detail, detail, false));
        // Width and height are stored as given, separately from the layers, and become the node
        // size in CreateNode.
        return new(id, ru, en, categoryRu, categoryEn, width, height, layers);
    }
}
