using QuavaVia.ViewModel;
using System;
using System.Collections.ObjectModel;

namespace QuavaVia
{
    /// <summary>
    /// This interface provide handling custom view models and testing view functionality for Viewer main view model
    /// </summary>
    public interface ICustomViewModelsContainer
    {
        /// <summary>
        /// Get all view models. You can add your own
        /// </summary>
        ObservableCollection<ViewModelBase> GetViewModels();

        /// <summary>
        /// Add new ViewModel
        /// </summary>
        bool AddViewModel(ViewModelBase viewModel);

        /// <summary>
        /// Get ViewModel by type
        /// </summary>
        /// <param name="type">View model type</param>
        /// <returns>ViewModel</returns>
        ViewModelBase GetViewModel(Type type);
    }
}
