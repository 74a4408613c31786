/*
 * Groups the document, screen id, node id and key changes of one library instance edit into a
 * nested record that callers can deconstruct.
 */
using System.Windows;
using DrareTor.ProjectModel;
using DrareTor.Runtime.Core;
using DrareTor.Security;
using DrareTor.Studio.Infrastructure;
using DrareTor.Studio.Services;
using DrareTor.Rendering.Core;

namespace DrareTor.Studio.ViewModels;

public sealed partial class StudioViewModel : ObservableObject
{
    private sealed partial record LibraryInstanceEdit
    {
        public required DocumentViewModel Document { get; init; }
        public required string ScreenId { get; init; }
        public required string NodeId { get; init; }
        public required InstanceKeyChange[] Changes { get; init; }

        /// <summary>
        /// Outputs the four properties in declaration order, so positional patterns such as var
        /// (doc, screen, node, changes) = edit work even though the record declares no primary
        /// constructor.
        /// </summary>
        public void Deconstruct(out DocumentViewModel Document, out string ScreenId, out string NodeId, out InstanceKeyChange[] Changes)
        {
            Document = this.Document;
            ScreenId = this.ScreenId;
            NodeId = this.NodeId;
            Changes = this.Changes;
        }
    }
}
