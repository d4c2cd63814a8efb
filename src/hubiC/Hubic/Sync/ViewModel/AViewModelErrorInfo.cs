/*
 * Gives view models WPF's IDataErrorInfo validation: rules are registered per property name, and
 * they run when a binding asks the indexer about that property. The first failing rule's message
 * is stored under that property's name. IsValid and Error combine these stored messages with a
 * temporary message set from outside and with registered child view models. Each change raises
 * IsValid and Error notices, which parents subscribed through AddChild pass upward. AddValidator
 * must be called before a property is checked, because a property with no rules always reads as
 * valid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using Telmeria.Hubic.Sync.Miscellaneous;

namespace Telmeria.Hubic.Sync.ViewModel
{
    public abstract class AViewModelErrorInfo : AViewModel, IDataErrorInfo, IDisposable
    {
        #region Variables

        /// <summary>
        /// Last known message per property name. A key exists only while that property's check
        /// fails, so an empty dictionary means no field is failing.
        /// </summary>
        private readonly Dictionary<string, string> _currentErrors;
        /// <summary>
        /// Rules per property name, kept in the order they were added, which is the order
        /// IsFieldValid runs them.
        /// </summary>
        private readonly Dictionary<string, IList<ValidationRule>> _validators;
        private readonly CompositeDisposable _disposables;
        private readonly ICollection<AViewModelErrorInfo> _children;
        /// <summary>
        /// Message set by SetTemporaryError outside the rule system; null or empty counts as no
        /// error.
        /// </summary>
        private string _tempError;
        #endregion

        #region Constructors

        /// <summary>
        /// Main constructor
        /// </summary>
        public AViewModelErrorInfo()
        {
            _currentErrors = new Dictionary<string, string>();
            _validators = new Dictionary<string, IList<ValidationRule>>();
            _children = new List<AViewModelErrorInfo>();
            _disposables = new CompositeDisposable();
        }

        #endregion

        #region Ctor behavior

        public void AddChild(AViewModelErrorInfo child)
        {
            _children.Add(child);

            // Re-raises only the child's IsValid and Error notices as this object's own, so a
            // bound parent refreshes when a child changes. The subscription lives until Dispose.
            _disposables.Add(child.PropertyChanges
                .Where(e => e.PropertyName == "IsValid" || e.PropertyName == "Error")
                .Subscribe(e => { NotifyPropertyChanged(e.PropertyName); }));
        }

        private void ChildPropertyChangedForwarder(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsValid" || e.PropertyName == "Error")
                NotifyPropertyChanged(e.PropertyName);
        }

        public void AddValidator(string columnName, ValidationRule validator)
        {
            IList<ValidationRule> list;

            // The first rule for a property creates its list and later rules append to it, so a
            // second call for the same name adds a rule rather than replacing one.
            if (!_validators.TryGetValue(columnName, out list))
            {
                list = new List<ValidationRule>(1);
                _validators[columnName] = list;
            }

            list.Add(validator);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Valid state
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (_currentErrors.Count == 0)
                {
                    // Recurses through each child's IsValid, so grandchildren count too. This is
                    // reached only when this object has no stored field errors.
                    if (_children.All(c => c.IsValid))
                    {
                        return string.IsNullOrEmpty(_tempError);
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Error content
        /// </summary>
        public virtual string Error
        {
            get
            {
                // Example: temp message "A", one field error "B" and a child field error "C" give
                // "A\nB\nC". Children contribute only their stored field errors, not their
                // temporary messages or their own children's errors.
                IEnumerable<string> lst = Enumerable.Empty<string>();
                if (!string.IsNullOrEmpty(_tempError))
                    lst = new string[] {_tempError};

                lst = lst
                    .Concat(_currentErrors.Values)
                    .Concat(_children.SelectMany(c => c._currentErrors.Values));

                return string.Join("\n", lst);
            }
        }

        /// <summary>
        /// Error message for a specific field name
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public string this[string columnName]
        {
            get
            {
                // Re-runs the rules on each query and refreshes the stored entry, so IsValid and
                // Error reflect the latest checked value of every field the binding has asked
                // about.
                string error = IsFieldValid(columnName);

                if (string.IsNullOrEmpty(error))
                    _currentErrors.Remove(columnName);
                else
                    _currentErrors[columnName] = error;

                // Raised on every query, even when the stored entry did not change.
                NotifyPropertyChanged("IsValid");
                NotifyPropertyChanged("Error");

                return error;
            }
        }

        /// <summary>
        /// Basic field validator
        /// </summary>
        /// <param name="columnName">Field to be tested</param>
        /// <returns>Nothing if OK or the description of error</returns>
        public virtual string IsFieldValid(string columnName)
        {
            IList<ValidationRule> validators;
            if (!_validators.TryGetValue(columnName, out validators))
            {
                return string.Empty;
            }

            // Reflection looks up a public property with this exact name. A missing or write-only
            // property yields no error rather than an exception.
            var prop = GetType().GetProperty(columnName);
            if (prop == null || !prop.CanRead)
            {
                return string.Empty;
            }

            // Rules run lazily in order and stop at the first failure, so later rules never see
            // the value. The property is read again for each rule that runs.
            var firstError = validators.Select(v => v.Validate(prop.GetValue(this, null), CultureInfo.CurrentUICulture))
                .FirstOrDefault(r => !r.IsValid);
            if (firstError == null)
            {
                return string.Empty;
            }

            return firstError.ErrorContent.ToString();
        }

        #endregion

        /// <summary>
        /// Sets the extra message shown first in Error, or clears it when given null or empty, then
        /// notifies IsValid and Error.
        /// </summary>
        public void SetTemporaryError(string msg)
        {
            _tempError = msg;
            NotifyPropertyChanged("IsValid");
            NotifyPropertyChanged("Error");
        }

        public virtual void Dispose()
        {
            _disposables.Dispose();
        }
    }
}
