namespace ControlGradeDesign
{
    using ControlLayerManagement.Models;
    using CommonLib.HelperCode;
    using System;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Exception that is thrown when GradeDesignTool was unable to export templates file to the folder
    /// </summary>
    public class ExportControlFileException : System.InvalidOperationException
    {
        /// <summary>
        /// Shown to the user in place of Message, which carries the fuller text; the constructor
        /// stores it unchanged, so it may be null or empty.
        /// </summary>
        public string MessageSummary { get; }

        /// <summary>
        /// Create an instance of the exception with the specified message
        /// </summary>
        /// <param name="message">message of the exception</param> 
        /// <param name="messageSummary">summary of the exception. This is the part in red that you see on the application window.</param>
        public ExportControlFileException(string message, string messageSummary): base(message)
        {
            MessageSummary = messageSummary;
        }
    }

    /// <summary>
    /// Bindable view of one layer: the flags and description live here rather than on
    /// LayerVariables, so the layer itself is left unchanged.
    /// </summary>
    public class Wrapper : NotifyPropertyChanged
    {
        LayerVariables _item;

        public Wrapper(LayerVariables layer)
        {
            // Goes through the setter so the initial assignment uses the same change path as later
            // ones.
            Item = layer;
        }

        public LayerVariables Item
        {
            get => _item;
            // Every setter passes its own property name, so renaming a property keeps bindings in
            // step.
            set => setValue(ref _item, value, nameof(Item));
        }

        bool _isDrain;
        public bool IsDrain
        {
            get => _isDrain;
            set => setValue(ref _isDrain, value, nameof(IsDrain));
        }
        bool _canBeExported;
        public bool CanBeExported
        {
            get => _canBeExported;
            set => setValue(ref _canBeExported, value, nameof(CanBeExported));
        }
        string _description;
        public string Description
        {
            get => _description;
            set => setValue(ref _description, value, nameof(Description));
        }
    }
}
