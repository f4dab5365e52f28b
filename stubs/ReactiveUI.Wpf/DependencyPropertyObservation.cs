// Stand-in for ReactiveUI.WPF's observation of dependency properties: the package is not served.
// Lets WhenAnyValue, ObservableForProperty and two-way Bind see changes of a dependency property of
// a WPF object (a view's ViewModel, TextBox.Text, ToggleSwitch.IsOn, Visibility, ...).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Expression = System.Linq.Expressions.Expression;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Windows;

namespace ReactiveUI.Wpf
{
    internal sealed class DependencyPropertyObservation : ICreatesObservableForProperty
    {
        /// <summary>Above ReactiveUI's plain-object fallback, below its INotifyPropertyChanged and ReactiveObject support.</summary>
        private const int Affinity = 4;

        private readonly Dictionary<(Type, string), DependencyProperty> _found = new Dictionary<(Type, string), DependencyProperty>();

        public int GetAffinityForObject(Type type, string propertyName, bool beforeChanged = false)
        {
            // A dependency property reports a change only after it happened.
            if (beforeChanged || !typeof(DependencyObject).IsAssignableFrom(type))
            {
                return 0;
            }

            return Find(type, propertyName) != null ? Affinity : 0;
        }

        public IObservable<IObservedChange<object, object>> GetNotificationForProperty(
            object sender, Expression expression, string propertyName, bool beforeChanged = false, bool suppressWarnings = false)
        {
            var owner = sender as DependencyObject;
            DependencyProperty property = owner == null ? null : Find(owner.GetType(), propertyName);
            if (beforeChanged || property == null)
            {
                return Observable.Never<IObservedChange<object, object>>();
            }

            return Observable.Create<IObservedChange<object, object>>(observer =>
            {
                DependencyPropertyDescriptor descriptor = DependencyPropertyDescriptor.FromProperty(property, owner.GetType());
                EventHandler changed = (s, e) =>
                    observer.OnNext(new ObservedChange<object, object>(owner, expression, owner.GetValue(property)));
                descriptor.AddValueChanged(owner, changed);
                return Disposable.Create(() => descriptor.RemoveValueChanged(owner, changed));
            });
        }

        /// <summary>
        /// The dependency property behind <paramref name="propertyName"/>: the static
        /// <c>&lt;propertyName&gt;Property</c> field (or property) of <paramref name="type"/> or of the
        /// nearest base type that declares one, so a view that hides its base's ViewModel property
        /// with its own is observed through its own.
        /// </summary>
        private DependencyProperty Find(Type type, string propertyName)
        {
            lock (_found)
            {
                if (_found.TryGetValue((type, propertyName), out DependencyProperty known))
                {
                    return known;
                }
            }

            DependencyProperty property = null;
            const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly;
            string name = propertyName + "Property";
            for (Type t = type; t != null && property == null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, Declared);
                if (field != null && typeof(DependencyProperty).IsAssignableFrom(field.FieldType))
                {
                    property = (DependencyProperty)field.GetValue(null);
                    continue;
                }

                PropertyInfo staticProperty = t.GetProperty(name, Declared);
                if (staticProperty != null && typeof(DependencyProperty).IsAssignableFrom(staticProperty.PropertyType)
                    && staticProperty.GetIndexParameters().Length == 0)
                {
                    property = (DependencyProperty)staticProperty.GetValue(null);
                }
            }

            lock (_found)
            {
                _found[(type, propertyName)] = property;
            }

            return property;
        }
    }
}
