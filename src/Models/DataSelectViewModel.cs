/*
 * Bindable tree node that mirrors DataSelectModel for checkbox selection with filtering. Setting
 * Selected pushes the state down to children: unchecking clears all of them, while checking sets
 * only the visible ones. Any child property change or collection change recomputes the parent as
 * selected exactly when at least one child is selected. That change then notifies the grandparent,
 * which recomputes in turn. The freezePropertyChanged flag stops these downward and upward updates
 * from feeding each other. ToModel and the static helpers convert between this tree and plain
 * models.
 */
using System.Collections.Generic;
using Braritro.Shared.Collections;

namespace Braritro.Shared.Models
{
    public class DataSelectViewModel : Bindable
    {
        string? _Title;
        bool _Selected;
        /// <summary>
        /// Set while this node is pushing selection down or applying a recomputed value. While it
        /// is set, the Selected setter does not propagate and child notifications do not recompute.
        /// </summary>
        bool freezePropertyChanged;
        string? _Data;
        ObservableRangeCollection<DataSelectViewModel> _Children = new ObservableRangeCollection<DataSelectViewModel>();
        object? _Tag;
        bool _Visible = true;

        public string? Title
        {
            get => _Title;
            set
            {
                if (_Title != value)
                {
                    _Title = value;
                    OnPropertyChanged();
                }
            }
        }

        public ObservableRangeCollection<DataSelectViewModel> Children
        {
            get => _Children;
            set
            {
                if (_Children != value)
                {
                    _Children = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool Selected
        {
            get => _Selected;
            set
            {
                if (_Selected != value)
                {
                    _Selected = value;
                    OnPropertyChanged();
                    // Tracing a check on a parent: each visible child's setter notifies, and the
                    // parent's handler skips recomputing because the flag is set. Each child still
                    // propagates to its own children, because its own flag is clear.
                    if (!freezePropertyChanged)
                    {
                        freezePropertyChanged = true;
                        // Propagate to children
                        foreach (var child in Children)
                        {
                            // Unchecking also clears hidden children, but checking skips them, so
                            // applying a filter never selects entries the user cannot see.
                            if(!value)
                            {
                                child.Selected = value;
                            }
                            else
                            {
                                if(child.Visible)
                                {
                                    child.Selected = value;
                                }
                            }
                            
                        }
                        freezePropertyChanged = false;
                    }
                }
            }
        }

        public string? Data
        {
            get => _Data;
            set
            {
                if (_Data != value)
                {
                    _Data = value;
                    OnPropertyChanged();
                }
            }
        }

        public object? Tag
        {
            get => _Tag;
            set
            {
                if (_Tag != value)
                {
                    _Tag = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Entry into filtered tree or not. 
        /// </summary>
        public bool Visible
        {
            get => _Visible;
            set
            {
                if (_Visible != value)
                {
                    _Visible = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Looks only at direct children, not deeper descendants.
        /// </summary>
        public bool HasVisibleChild()
        {
            foreach (var child in Children)
            {
                if (child.Visible)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fields are assigned directly, so building raises no notifications and does no
        /// propagation. The model's Selected value is kept as given, even if it disagrees with the
        /// children.
        /// </summary>
        public DataSelectViewModel(DataSelectModel model)
        {
            _Title = model.Title;
            _Selected = model.Selected;
            _Data = model.Data;

            foreach (var child in model.Children)
            {
                var childViewModel = new DataSelectViewModel(child);
                // Each child built here notifies this parent, so selection changes bubble upward.
                childViewModel.PropertyChanged += ChildViewModel_PropertyChanged;
                _Children.Add(childViewModel);
            }

            // The collection handler is attached after the initial adds, so filling the tree does
            // not trigger a recompute.
            _Children.CollectionChanged += Children_CollectionChanged;
        }

        void Children_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SetSelectedAccordingChildrenSelection();
            // Re-raises Children so that bindings on the property refresh as well as those on the
            // collection.
            OnPropertyChanged(nameof(Children));
        }

        void ChildViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            SetSelectedAccordingChildrenSelection();
        }

        /// <summary>
        /// Any selected child makes the parent selected, whether or not that child is visible, and
        /// an empty child list gives false. The flag is set around the assignment so the result is
        /// not pushed back down. For example, checking one child checks the parent without checking
        /// its siblings.
        /// </summary>
        private void SetSelectedAccordingChildrenSelection()
        {
            if (!freezePropertyChanged)
            {
                var selectedChild = false;
                foreach (var child in Children)
                {
                    if (child.Selected)
                    {
                        selectedChild = true;
                        break;
                    }
                }
                freezePropertyChanged = true;
                Selected = selectedChild;
                freezePropertyChanged = false;
            }
        }

        /// <summary>
        /// The null-forgiving operators let a null title or null data pass into the model
        /// unchanged.
        /// </summary>
        public DataSelectModel ToModel()
        {
            var model = new DataSelectModel()
            {
                Title = _Title!,
                Selected = _Selected,
                Data = _Data!,
            };
            foreach (var child in Children)
            {
                model.Children.Add(child.ToModel());
            }

            return model;
        }

        /// <summary>
        /// A null sequence gives an empty list.
        /// </summary>
        public static List<DataSelectModel> ToModels(IEnumerable<DataSelectViewModel>? vm)
        {
            var res = new List<DataSelectModel>();
            if(vm != null)
            {
                foreach(var v in vm)
                {
                    res.Add(v.ToModel());
                }
            }
            return res;
        }

        /// <summary>
        /// A source that is not a sequence of these view models also gives an empty list.
        /// </summary>
        public static List<DataSelectModel> FromViewSource(object source)
        {
            return ToModels(source as IEnumerable<DataSelectViewModel>);
        }

        public static List<DataSelectViewModel> ToViewModels(IEnumerable<DataSelectModel>? m)
        {
            var res = new List<DataSelectViewModel>();
            if(m != null)
            {
                foreach (var v in m)
                {
                    res.Add(new DataSelectViewModel(v));
                }
            }
            return res;
        }
    }
}
