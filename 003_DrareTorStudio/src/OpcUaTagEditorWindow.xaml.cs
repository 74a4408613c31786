/*
 * A WPF dialog that creates or edits one OPC UA tag tied to a given device and connection. The
 * constructor fixes the tag id and fills the form from an existing tag or from defaults.
 * Accept_Click checks the form and builds a fresh TagDefinition in ResultTag. It carries over
 * every field the form does not show, then closes the dialog. Callers should read ResultTag only
 * after the dialog returns true, since it stays null otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using DrareTor.Studio.Services;
using DrareTor.Studio.ViewModels;
using DrareTor.ProjectModel;

namespace DrareTor.Studio;

public partial class OpcUaTagEditorWindow : Window
{
    private readonly DeviceDefinition _device;
    private readonly ConnectionDefinition _channel;
    private readonly TagDefinition? _existing;
    private readonly string _tagId;

    public OpcUaTagEditorWindow(StudioViewModel viewModel, DeviceDefinition device, ConnectionDefinition channel, TagDefinition? existing = null)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _existing = existing;
        // An existing tag keeps its id, so an edit replaces it rather than adding a copy. A new
        // tag gets its id from StableId.New, which is given the "tag" prefix and the ids of all
        // project tags.
        _tagId = existing?.Id ?? StableId.New("tag", viewModel.ProjectTags.Select(tag => tag.Id));

        InitializeComponent();
        NameBox.Text = existing?.Name ?? string.Empty;
        CommentBox.Text = existing?.Description ?? string.Empty;
        NodeIdBox.Text = existing?.Address ?? string.Empty;
        // The value is set as the enum name string because Accept_Click parses it back with
        // Enum.TryParse. The combo's values must therefore be TagDataType names. New tags start as
        // Double.
        DataTypeBox.SelectedValue = (existing?.DataType ?? TagDataType.Double).ToString();
        ChannelSummaryText.Text = device.Name + " / " + channel.Name;
    }

    public TagDefinition? ResultTag { get; private set; }

    private void Accept_Click(object sender, RoutedEventArgs eventArgs)
    {
        // A blank name, a blank node id, or a selected value that is not a parsable TagDataType
        // string shows a warning and keeps the dialog open, leaving ResultTag unset.
        if (string.IsNullOrWhiteSpace(NameBox.Text) || string.IsNullOrWhiteSpace(NodeIdBox.Text) || !Enum.TryParse<TagDataType>(DataTypeBox.SelectedValue as string, out var dataType))
        {
            MessageBox.Show(LocalizationService.Get("OpcTagEditorInvalid"), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only name, description, address and data type come from the form. For a new tag, the
        // poll interval comes from the channel, the tag is enabled and not writable, scale is 1
        // and offset is 0, and the source name and type mirror the entered values.
        ResultTag = new TagDefinition(_tagId, dataType)
        {
            Name = NameBox.Text.Trim(),
            Description = CommentBox.Text.Trim(),
            FolderId = _existing?.FolderId,
            DeviceId = _device.Id,
            ConnectionId = _channel.Id,
            Protocol = TagProtocol.OpcUa,
            Address = NodeIdBox.Text.Trim(),
            PollIntervalMs = _existing?.PollIntervalMs ?? _channel.DefaultPollIntervalMs,
            Enabled = _existing?.Enabled ?? true,
            Writable = _existing?.Writable ?? false,
            Unit = _existing?.Unit ?? string.Empty,
            Scale = _existing?.Scale ?? 1.0,
            Offset = _existing?.Offset ?? 0.0,
            LowAlarm = _existing?.LowAlarm,
            HighAlarm = _existing?.HighAlarm,
            OpcNamespaceUri = _existing?.OpcNamespaceUri,
            OpcBrowsePath = _existing?.OpcBrowsePath,
            OpcSourceName = _existing?.OpcSourceName ?? NameBox.Text.Trim(),
            OpcSourceDataType = _existing?.OpcSourceDataType ?? dataType.ToString(),
            OpcSourceWritable = _existing?.OpcSourceWritable,
            SourceStatus = _existing?.SourceStatus ?? TagSourceStatus.Unknown,
            LastSourceCheckUtc = _existing?.LastSourceCheckUtc
        };
        DialogResult = true;
    }
}
