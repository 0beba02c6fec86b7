/*
 * Keeps at most one view model per exact runtime type in a lazily created collection, so a second
 * instance of a stored type is refused and lookups by type return the stored one. Until the first
 * add, both lookups return null.
 */
using System.Collections.ObjectModel;
using System.Linq;
using QuavaVia.ViewModel;

namespace QuavaVia
{
    public class CustomViewModelsContainer : ICustomViewModelsContainer
    {
        private ObservableCollection<ViewModelBase> _viewModels;

        public bool AddViewModel(ViewModelBase viewModel)
        {
            _viewModels ??= new ObservableCollection<ViewModelBase>();

            var duplicate = _viewModels.Any(v => v.GetType().Equals(viewModel.GetType()));
            if (duplicate == false)
            {
                _viewModels.Add(viewModel);
                return true;
            }

            return false;
        }

        public ViewModelBase GetViewModel(System.Type type)
        {
            return _viewModels == null ? null : _viewModels.FirstOrDefault(v => v.GetType().Equals(type));
        }

        public ObservableCollection<ViewModelBase> GetViewModels()
        {
            return _viewModels;
        }
    }
}
