// Stand-in for the application core's layer of a project.
using System;
using System.ComponentModel;
using Maps.Plugins.DataTypes;

namespace Rendario.Applications.Perseus.Project
{
    public interface ILayer : INotifyPropertyChanged
    {
        Guid Guid { get; }

        string DisplayName { get; set; }

        LayerPermission Permissions { get; }

        double Opacity { get; set; }

        bool Visible { get; set; }

        bool ParentVisible { get; }

        bool IsSelected { get; set; }

        bool IsExpanded { get; set; }

        bool HiddenInTreeview { get; }

        /// <summary>The layer's folder, relative to the project folder.</summary>
        string ProjectFileSystemPath { get; }

        void UpdateVisibilityFromParent(bool parentVisible);
    }
}
