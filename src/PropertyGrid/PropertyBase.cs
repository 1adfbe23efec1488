/*
 * Binds one grid row to one public property of a source object through reflection. Attach stores
 * the property's public accessors, looks up optional companion methods on the source type, and
 * loads the current value through the subclass's UpdateValueFromSource. It then subscribes to the
 * source's change notifications and to changes in the row's children. Subclasses write edits back
 * with SetterSetValue and read with GetterGetValue. CheckInteractivity recomputes IsVisible and
 * IsEnabled from the companion methods and the grid's ForceDisabled flag, and Detach removes the
 * two handlers that Attach added.
 */
namespace Braritro.Shared.PropertyGrid
{
    using System;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq.Expressions;
    using System.Reflection;
    using Braritro.Shared.Collections;

    public abstract class PropertyBase : TreeCollectionItem<PropertyBase>
    {
        protected readonly IPropertyGrid propertyGrid;
        private string _Header;
        private bool _IsExpanded;

        /// <summary>
        /// Stay null when the property has no public accessor of that kind, or before Attach.
        /// SetterSetValue then does nothing and GetterGetValue returns null.
        /// </summary>
        private MethodInfo? setter;
        private MethodInfo? getter;
        protected object? propertyObject = null;
        private PropertyInfo? propertyInfo;

        /// <summary>
        /// Companion methods looked up by name on the source's runtime type; each stays null when
        /// no such public method exists.
        /// </summary>
        private MethodInfo? visibilityMethod = null;
        private MethodInfo? enabledMethod = null;
        protected MethodInfo? editorValueGetter = null;
        protected MethodInfo? editorCommandStarter = null;

        private INotifyPropertyChanged? iNotifyPropertyChanged;

        /// <summary>
        /// A new row starts visible and enabled until CheckInteractivity evaluates the companion
        /// methods.
        /// </summary>
        protected PropertyBase(IPropertyGrid propertyGrid, string header, bool is_expanded = false)
        {
            this.propertyGrid = propertyGrid;
            this._Header = header;
            this._IsExpanded = is_expanded;
            this._IsVisible = true;
            this._IsEnabled = true;
        }

        public string Header { get => _Header; set { if (_Header != value) { _Header = value; OnPropertyChanged("Header"); } } }
        public bool IsExpanded { get => _IsExpanded; set { if (_IsExpanded != value) { _IsExpanded = value; OnPropertyChanged("IsExpanded"); } } }

        public int Order { get; private set; }
        public string PropertyName { get; private set; }

        public void Attach(PropertyInfo propertyInfo, int order, object o)
        {
            this.PropertyName = propertyInfo.Name;
            this.propertyObject = o;
            this.Order = order;
            this.getter = propertyInfo.GetGetMethod();
            this.setter = propertyInfo.GetSetMethod();
            this.propertyInfo = propertyInfo;
            // For a property named Speed, these look for public methods SpeedVisibility,
            // SpeedEnabled, SpeedEditorValue and SpeedEditorCommand.
            visibilityMethod = o.GetType().GetMethod(propertyInfo.Name + "Visibility");
            enabledMethod = o.GetType().GetMethod(propertyInfo.Name + "Enabled");
            editorValueGetter = o.GetType().GetMethod(propertyInfo.Name + "EditorValue");
            editorCommandStarter = o.GetType().GetMethod(propertyInfo.Name + "EditorCommand");
            // Runs after getter and propertyObject are set, because the subclass reads the value
            // through GetterGetValue.
            UpdateValueFromSource();
            this.iNotifyPropertyChanged = o as INotifyPropertyChanged;
            if (this.iNotifyPropertyChanged != null)
            {
                this.iNotifyPropertyChanged.PropertyChanged += new PropertyChangedEventHandler(PropertyChangedHandler);
            }
            // Keeps HasChildren and IsComplex bindings current whenever children are added or
            // removed.
            Children.CollectionChanged += new NotifyCollectionChangedEventHandler(Children_CollectionChanged);
        }

        public void Detach()
        {
            if (iNotifyPropertyChanged != null)
            {
                iNotifyPropertyChanged.PropertyChanged -= new PropertyChangedEventHandler(PropertyChangedHandler);
            }
            Children.CollectionChanged -= new NotifyCollectionChangedEventHandler(Children_CollectionChanged);
        }

        /// <summary>
        /// Only a notification naming this exact property triggers a re-read. A notification with a
        /// null or empty name does not match, so it is ignored.
        /// </summary>
        private void PropertyChangedHandler(object? sender, PropertyChangedEventArgs e)
        {
            if (propertyInfo != null && e.PropertyName == propertyInfo.Name)
            {
                UpdateValueFromSource();
            }
        }

        protected abstract void UpdateValueFromSource();

        protected void SetterSetValue(object? value)
        {
            if (setter != null && propertyObject != null)
            {
                setter.Invoke(propertyObject, new[] { value });
            }
        }

        protected object? GetterGetValue()
        {
            if (getter != null && propertyObject != null)
            {
                return getter.Invoke(propertyObject, Array.Empty<object>());
            }
            else
            {
                return null;
            }
        }

        public bool IsGroup => this is PropertyGroup;

        /// <summary>
        /// Exceptions are swallowed; this includes a companion method returning a non-bool, which
        /// fails the cast. A failing Visibility method leaves IsVisible unchanged. A null result
        /// hides the row.
        /// </summary>
        public void CheckInteractivity()
        {
            if (visibilityMethod != null)
            {
                try
                {
                    IsVisible = ((bool?)visibilityMethod.Invoke(propertyObject, Array.Empty<object>())) ?? false;
                }
                catch
                {
                }
            }
            // Starts true, so a row with no Enabled method, or one whose method throws, is enabled
            // unless ForceDisabled is set.
            bool isEnabled = true;
            // The exact-type test means only PropertyGroup itself, not a type derived from it,
            // skips the enabled checks here, while IsGroup uses an "is" test.
            if (this.GetType() != typeof(PropertyGroup))
            {
                if (enabledMethod != null)
                {
                    try
                    {
                        isEnabled = ((bool?)enabledMethod.Invoke(propertyObject, Array.Empty<object>())) ?? false;
                    }
                    catch
                    {
                    }
                }
                // ForceDisabled overrides whatever the Enabled method returned.
                if (propertyGrid.ForceDisabled)
                {
                    isEnabled = false;
                }
            }

            IsEnabled = isEnabled;
        }

        private void Children_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged("HasChildren");
            OnPropertyChanged("IsComplex");
        }

        public bool HasChildren => Children.Count > 0;

        /// <summary>
        /// A non-group row with children is a property whose value is shown as nested rows.
        /// </summary>
        public bool IsComplex => !IsGroup && HasChildren;

        private bool _IsVisible;
        public bool IsVisible { get => _IsVisible; set { if (_IsVisible != value) { _IsVisible = value; OnPropertyChanged("IsVisible"); } } }

        private bool _IsEnabled;
        public bool IsEnabled { get => _IsEnabled; set { if (_IsEnabled != value) { _IsEnabled = value; OnPropertyChanged("IsEnabled"); } } }
    }
}
