using CoreToolKit.Com.OpcUa;
using CoreToolKit.Logging;
using Valrolor.OPC_UA;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Valrolor.UI
{
    /// <summary>
    /// Base class for operator buttons with OPC-UA/PLC interaction and trigger-based background changes.
    /// </summary>
    public abstract class ButtonBase : System.Windows.Controls.Button
    {
        #region Public Delegates
        /// <summary>
        /// Represents a method that evaluates an expression bound through an StateBackground.
        /// </summary>
        public delegate object Evaluation();

        /// <summary>
        /// Represents a variable setting method used by OperationClick.
        /// </summary>
        public delegate void SetVal();
        #endregion

        #region Internal classes
        /// <summary>
        /// Represents an operation handler for button class 
        /// </summary>
        private sealed class OperationClick
        {
            /// <summary>
            /// Handler for when an operation is pressed
            /// </summary>
            public MouseButtonEventHandler IsPressed { get; set; }

            /// <summary>
            /// Handler for when an operation is clicked
            /// </summary>
            public RoutedEventHandler IsClicked { get; set; }

            /// <summary>
            /// Handler for when an operation is released
            /// </summary>
            public MouseButtonEventHandler IsReleased { get; set; }

            /// <summary>
            /// OPC item associated with the operation
            /// </summary>
            public OpcUaClient.OpcItem Item { get; set; }

            /// <summary>
            /// Value to be stored in operation
            /// </summary>
            public object ValueToSet { get; set; }

            /// <summary>
            /// Previous value in operation (used for restore on release)
            /// </summary>
            public object PreviousValue { get; set; }

            /// <summary>
            /// Whether PreviousValue was captured by a press that has not been restored yet
            /// </summary>
            public bool IsPreviousCaptured { get; set; }

            /// <summary>
            /// Sets the value of the OPC item associated with the operation
            /// </summary>
            /// <param name="result">Method to set</param>
            public void SetTagOpc(SetVal result = null)
            {
                if (Item is null)
                    return;

                // A supplied delegate replaces the write entirely: ValueToSet is ignored and the
                // delegate alone decides what reaches the tag.
                if (result != null)
                {
                    result.Invoke();
                    return;
                }

                switch (ValueToSet)
                {
                    case StateResult state:
                        switch (state)
                        {
                            case StateResult.SetTrue:
                                Item.Value = true;
                                break;
                            case StateResult.SetFalse:
                                Item.Value = false;
                                break;
                            case StateResult.SetInvr:
                                // Unboxing with (bool) throws NullReferenceException when the tag
                                // value is null and InvalidCastException when it is not a bool.
                                // The caller catches and logs it, and nothing is written.
                                Item.Value = !((bool)Item.Value);
                                break;
                            // Any other StateResult member is written as the enum value itself.
                            default:
                                Item.Value = ValueToSet;
                                break;
                        }
                        break;
                    default:
                        Item.Value = ValueToSet;
                        break;
                }
            }

            /// <summary>
            /// Restores the previous value of the OPC item
            /// </summary>
            /// <param name="result">Method to set</param>
            public void RestorePreviousValue(SetVal result = null)
            {
                if (Item is null)
                    return;

                if (result != null)
                {
                    result.Invoke();
                    return;
                }

                // Only a press that passed the access check sets PreviousValue. A release with no
                // such press writes nothing, and each captured value is restored once.
                if (!IsPreviousCaptured)
                    return;
                IsPreviousCaptured = false;
                Item.Value = PreviousValue;
            }
        }

        /// <summary>
        /// Represents a visual trigger
        /// </summary>
        private sealed class StateBackground
        {
            // Owning button and OPC tag
            private readonly ButtonBase _button;
            private readonly OpcUaClient.OpcItem _tagOpc;
            // property path read from the tag value
            private readonly string _bindingName;
            // brushes applied when the trigger matches
            private readonly Brush _valueBackground;
            private readonly Brush _valueOpacityMask;
            /// <summary>
            /// Sets the expected value and, optionally, an expression that supplies it
            /// </summary>
            /// <param name="value">Expected value</param>
            /// <param name="expression">Optional expression evaluated instead of the expected value</param>
            public void SetValue(object value, Evaluation expression = null)
            {
                _expectedValue = value;
                // A null expression keeps any expression set earlier, and only the expected value
                // changes.
                if (!(expression is null))
                    _expression = expression;
            }
            private object _expectedValue;
            private Evaluation _expression;

            // OPC tag handler signature (matches OpcUaClient.OpcItem.ValueEventHandler: (object sender, object e))
            private readonly OpcUaClient.OpcItem.ValueEventHandler _onValueChanged;

            /// <summary>
            /// Detach the internal value-changed handler from the opc item.
            /// </summary>
            public void Detach()
            {
                // Exceptions from unsubscribing are ignored so that the Unloaded cleanup can
                // continue.
                try { _tagOpc.ValueChanged -= _onValueChanged; } catch { }
            }

            /// <summary>
            /// Attach the internal value-changed handler to the opc item again after Detach.
            /// </summary>
            public void Attach()
            {
                // Removing first keeps a trigger added while unloaded from being subscribed twice.
                _tagOpc.ValueChanged -= _onValueChanged;
                _tagOpc.ValueChanged += _onValueChanged;
            }

            /// <summary>
            /// Build a state background trigger mapping an OPC item value to a visual state.
            /// </summary>
            /// <param name="opc">OPC tag associated with the trigger (required)</param>
            /// <param name="trigValue">Expected value which triggers the state (required)</param>
            /// <param name="setValBackground">Background brush applied when triggered (required)</param>
            /// <param name="setValOpacityMask">OpacityMask brush applied when triggered (required)</param>
            /// <param name="parent">Button that owns the trigger (required)</param>
            /// <param name="pathBinding">Optional property path to read from the OPC value (e.g. "Value.asBool")</param>
            /// <param name="evaluate">Delegate invoked on the UI dispatcher to evaluate/apply the visual state when the tag value changes</param>
            public StateBackground(OpcUaClient.OpcItem opc, object trigValue,
                                   Brush setValBackground, Brush setValOpacityMask,
                                   ButtonBase parent, string pathBinding, Action evaluate)
            {
                // Store OPC tag
                _tagOpc            = opc ?? throw new ArgumentNullException(nameof(opc));
                _button            = parent ?? throw new ArgumentNullException(nameof(parent));
                // A null path is treated as empty, so the raw tag value is compared.
                _bindingName       = pathBinding ?? string.Empty;
                _expectedValue     = trigValue;
                _valueBackground   = setValBackground;
                _valueOpacityMask  = setValOpacityMask;

                // Create a stable handler reference and subscribe
                _onValueChanged = (object s, object e) =>
                {
                    // BeginInvoke queues evaluate on the button's dispatcher and returns at once.
                    // Brushes are therefore always set on the UI thread, whatever thread raises
                    // ValueChanged, and evaluations run later in the order they were queued.
                    try
                    {
                        // Invoke the provided evaluate delegate on the UI dispatcher
                        _button.Dispatcher.BeginInvoke(evaluate);
                    }
                    catch { }
                };

                // The handler is kept in a field because -= only removes the same delegate
                // instance. Until Detach runs, the tag holds this trigger and its button through
                // the handler and keeps queuing evaluations.
                _tagOpc.ValueChanged += _onValueChanged;
            }

            /// <summary>
            /// Evaluates the OPC tag value against the expected value and applies or reverts
            /// the configured background based on the result.
            /// </summary>
            /// <param name="originalBackground">Original background to restore when condition doesn't match.</param>
            /// <param name="originalOpacityMask">Original OpacityMask to restore when condition doesn't match.</param>
            public void EvaluateAndApply(Brush originalBackground, Brush originalOpacityMask)
            {
                // First value: raw signal value when no binding provided
                object firstValue = string.IsNullOrWhiteSpace(_bindingName)
                    ? _tagOpc.Value
                    : GetValueProperty(_tagOpc.Value, _bindingName);

                // Second value: expected (or evaluated expression)
                var secondValue = _expectedValue;
                // When an expression is set, it replaces trigValue as the comparison value on
                // every evaluation. If it throws, trigValue is used for that evaluation only.
                if (_expression != null)
                {
                    try
                    {
                        secondValue = _expression.Invoke();
                    }
                    catch
                    {
                        // On expression error, keep _expectedValue
                        secondValue = _expectedValue;
                    }
                }

                // Compare and apply visual state
                if (Equals(firstValue, secondValue))
                {
                    // The static object.Equals treats two nulls as equal and compares boxed values
                    // by type as well, so an int 1 does not match a double 1.0 or the string "1".
                    // A null trigger brush leaves the current brush in place.
                    if (_valueBackground != null)
                        _button.Background = _valueBackground;
                    if (_valueOpacityMask != null)
                        _button.OpacityMask = _valueOpacityMask;
                }
                else
                {
                    // A null original leaves the current brush, which may be a trigger brush. All
                    // triggers write the same Background, so the last one evaluated wins, and a
                    // miss restores the original even while another trigger matches.
                    if (originalBackground != null)
                        _button.Background = originalBackground;
                    if (originalOpacityMask != null)
                        _button.OpacityMask = originalOpacityMask;
                }
            }

            /// <summary>
            /// Resolve a dot-separated property path (e.g. "Value.asBool") on an object using reflection.
            /// Returns null when any step cannot be resolved or source is null.
            /// </summary>
            /// <param name="source">Root object to start resolution from.</param>
            /// <param name="path">Dot-separated property path.</param>
            /// <returns>Value of the final property or null on error/missing properties.</returns>
            private static object GetValueProperty(object source, string path)
            {
                if (source == null) return null;
                if (string.IsNullOrWhiteSpace(path)) return source;

                // Empty segments are dropped, so "Value..asBool" resolves like "Value.asBool", and
                // a path made only of dots returns the raw value.
                var parts = path.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) return source;

                object current = source;
                try
                {
                    foreach (var part in parts)
                    {
                        if (current == null) return null;

                        // The lookup is case-sensitive and sees only public instance properties.
                        // An ambiguous name or an indexer throws, which ends in the catch below
                        // and gives null.
                        var prop = current.GetType().GetProperty(
                            part,
                            BindingFlags.Public | BindingFlags.Instance);

                        if (prop == null || !prop.CanRead) return null;

                        current = prop.GetValue(current);
                    }

                    // Null is also the result of a null source or any unresolved step. With
                    // trigValue null, an unresolvable path therefore counts as a match.
                    return current;
                }
                catch
                {
                    // Fail-safe: return null on any reflection/property error
                    return null;
                }
            }
        }

        /// <summary>
        /// Holds the operations, triggers and original visuals of a button
        /// </summary>
        private sealed class ButtonOperations
        {
            /// <summary>
            /// Background of the button before any trigger was applied
            /// </summary>
            public Brush OriginalBackground { get; set; }

            /// <summary>
            /// OpacityMask of the button before any trigger was applied
            /// </summary>
            public Brush OriginalOpacityMask { get; set; }

            /// <summary>
            /// Whether the original visuals have been stored
            /// </summary>
            public bool IsOriginalStored { get; set; }

            /// <summary>
            /// Whether the Unloaded/Initialized handlers have been attached
            /// </summary>
            public bool IsCleanupHooked { get; set; }

            /// <summary>
            /// Whether the handlers were detached by Unloaded and wait for Loaded to attach them again
            /// </summary>
            public bool IsDetached { get; set; }

            /// <summary>
            /// OnRelease operations by tag name
            /// </summary>
            public Dictionary<string, OperationClick> ListOnRelease { get; } = new Dictionary<string, OperationClick>(StringComparer.Ordinal);

            /// <summary>
            /// OnPush operations by tag name
            /// </summary>
            public Dictionary<string, OperationClick> ListOnPush { get; } = new Dictionary<string, OperationClick>(StringComparer.Ordinal);

            /// <summary>
            /// OnClick operations by tag name
            /// </summary>
            public Dictionary<string, OperationClick> ListOnClick { get; } = new Dictionary<string, OperationClick>(StringComparer.Ordinal);

            /// <summary>
            /// WhileIsPush operations by tag name
            /// </summary>
            public Dictionary<string, OperationClick> ListWhileIsPush { get; } = new Dictionary<string, OperationClick>(StringComparer.Ordinal);

            /// <summary>
            /// Background triggers by tag name
            /// </summary>
            public Dictionary<string, StateBackground> TriggersCollectionBackground { get; } = new Dictionary<string, StateBackground>(StringComparer.Ordinal);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Delegate that decides whether the user can operate the button
        /// </summary>
        public AccessControl.AccessControlDelegate UserCanAccess
        {
            // This is called on every press, release and click, so it must not be null.
            get { return (AccessControl.AccessControlDelegate)GetValue(UserCanAccessProperty); }
            set { SetValue(UserCanAccessProperty, value); }
        }

        /// <summary>
        /// The default delegate grants access for any sender and item, so a button with
        /// UserCanAccess unset never raises AccessDenied.
        /// </summary>
        public static readonly DependencyProperty UserCanAccessProperty =
                DependencyProperty.Register(
                    "UserCanAccess",
                    typeof(AccessControl.AccessControlDelegate),
                    typeof(ButtonBase),
                    new PropertyMetadata((AccessControl.AccessControlDelegate)((object sender, CoreToolKit.Com.OpcUa.OpcUaClient.OpcItem item) => { return true; })));

        // On Event
        public static readonly RoutedEvent AccessDeniedEvent =
            AccessControl.AccessDeniedEvent.AddOwner(typeof(ButtonBase));

        /// <summary>
        /// Event raised when access is denied.
        /// </summary>
        public event EventHandler<AccessDeniedEventArgs> AccessDenied
        {
            add { AddHandler(AccessDeniedEvent, value); }
            remove { RemoveHandler(AccessDeniedEvent, value); }
        }

        #endregion

        // per-button operations store
        private ButtonOperations buttonOperations = new ButtonOperations();

        // Obtain or create the operations wrapper for this button (ensures attached handlers and canonical visuals are captured)
        private ButtonOperations GetOrCreateOperations(ButtonBase button)
        {
            if (button == null)
                throw new ArgumentNullException(nameof(button));

            var ops = buttonOperations ?? new ButtonOperations();

            // Ensure one-time cleanup hook is attached for this button
            HookCleanupIfNeeded(button, ops);

            // Ensure the ORIGINAL visuals are captured exactly once per button instance
            StoreOriginalVisualsIfNeeded(button, ops);

            return ops;
        }

        // Attaches a single Unloaded/Initialized handler pair for the button if not attached yet
        private void HookCleanupIfNeeded(ButtonBase button, ButtonOperations operations)
        {
            if (operations.IsCleanupHooked) return;

            // The flag is never cleared, so this runs at most once per button instance.
            operations.IsCleanupHooked = true;
            button.Loaded += OnButtonLoaded;
            button.Unloaded += OnButtonUnloaded;
            button.Initialized += OnButtonInitialized;
        }

        // Store the original Background/OpacityMask exactly once (clone if possible)
        private void StoreOriginalVisualsIfNeeded(ButtonBase button, ButtonOperations operations)
        {
            if (operations.IsOriginalStored) return;

            // The flag is set before the brushes are read. Whatever Background and OpacityMask
            // hold at the first registration become the restore brushes for the button's life, and
            // later changes to them are not picked up.
            operations.IsOriginalStored = true;

            // Cloning keeps the stored original from following later changes to the live brush. If
            // Clone throws, the live reference is stored instead.
            try { operations.OriginalBackground = button.Background?.Clone(); }
            catch { operations.OriginalBackground = button.Background; }

            try { operations.OriginalOpacityMask = button.OpacityMask?.Clone(); }
            catch { operations.OriginalOpacityMask = button.OpacityMask; }
        }

        private void OnButtonInitialized(object sender, EventArgs e)
        {
            if (!(sender is ButtonBase button)) return;
            // Because this goes through IsOriginalStored, it never replaces originals captured at
            // registration.
            if (!(buttonOperations is ButtonOperations operations)) return;

            // Do NOT overwrite stored original here; only ensure original has been stored if this is the first time
            StoreOriginalVisualsIfNeeded(button, operations);
        }

        private void OnButtonLoaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is ButtonBase button)) return;
            if (!(buttonOperations is ButtonOperations operations)) return;
            if (!operations.IsDetached) return;
            operations.IsDetached = false;

            // The button's own mouse and click handlers stay attached while unloaded; only the
            // tags' tracking and value-changed handlers are released, so they are restored here.
            foreach (var op in operations.ListOnPush.Values) op.Item?.AddControl(button);
            foreach (var op in operations.ListOnRelease.Values) op.Item?.AddControl(button);
            foreach (var op in operations.ListOnClick.Values) op.Item?.AddControl(button);
            foreach (var op in operations.ListWhileIsPush.Values) op.Item?.AddControl(button);
            foreach (var trig in operations.TriggersCollectionBackground.Values)
            {
                trig.Attach();
                trig.EvaluateAndApply(operations.OriginalBackground, operations.OriginalOpacityMask);
            }

            button.Unloaded += OnButtonUnloaded;
            button.Initialized += OnButtonInitialized;
        }

        private void OnButtonUnloaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button)) return;
            if (!(buttonOperations is ButtonOperations operations)) return;

            // An exception in any step skips the remaining detaches, but the finally
            // block still unhooks the lifecycle handlers.
            try
            {
                operations.IsDetached = true;
                // Remove handlers from all tracked operation collections
                foreach (var kv in operations.ListOnPush)
                {
                    var op = kv.Value;
                    // The button's own handlers hold no reference from the tag to the button, so
                    // they stay attached for the next Loaded.
                    var tag = op.Item;
                    if (tag is null) continue;
                    // This balances the AddControl made when this operation was registered.
                    tag.RemoveControl(button);
                }
                foreach (var kv in operations.ListOnRelease)
                {
                    var op = kv.Value;
                    var tag = op.Item;
                    if (tag is null) continue;
                    tag.RemoveControl(button);
                }
                foreach (var kv in operations.ListOnClick)
                {
                    var op = kv.Value;
                    var tag = op.Item;
                    if (tag is null) continue;
                    tag.RemoveControl(button);
                }
                foreach (var kv in operations.ListWhileIsPush)
                {
                    var op = kv.Value;
                    var tag = op.Item;
                    if (tag is null) continue;
                    tag.RemoveControl(button);
                }

                // Detach tag-change handlers for trigger backgrounds
                foreach (var kv in operations.TriggersCollectionBackground)
                {
                    // Detaching stops further updates but leaves the button showing whatever
                    // brushes the triggers last applied.
                    kv.Value.Detach();
                }

                // Internal storages are kept so that OnButtonLoaded can attach them again
            }
            catch
            {
                // swallow to avoid throwing from Unloaded
            }
            finally
            {
                // Unsubscribe lifecycle handlers until OnButtonLoaded attaches them again
                button.Unloaded -= OnButtonUnloaded;
                button.Initialized -= OnButtonInitialized;
            }
        }

        #region Error Throw
        /// <summary>
        /// Throws an AccessDeniedEvent with item opc in case of access denial.
        /// </summary>
        /// <param name="item">Opc item</param>
        private void RaiseAccessDenied(OpcUaClient.OpcItem item)
        {
            // item is null when the denial comes from the class-level check and is the tag when it
            // comes from a per-tag check.
            RaiseEvent(new AccessDeniedEventArgs(AccessDeniedEvent, this, item));
        }

        /// <summary>
        /// If Access Denied occurs during mouse down, the event above is thrown
        /// </summary>
        /// <param name="e">event args</param>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            // Check class access in case the permission is high
            if (!UserCanAccess(this, null))
            {
                // Raises the AccessDenied event (user cannot access tag)
                RaiseAccessDenied(null);

                // Blocks default behavior
                e.Handled = true;
                // Class handlers such as this override run before handlers added with +=, so
                // returning with Handled set stops every PreviewMouseDown handler added by OnPush
                // and WhileIsPush. The paired bubbling MouseDown is then raised already handled,
                // so the button does not press and Click does not follow. The null item asks about
                // access to the button as a whole.
                return;
            }
            base.OnPreviewMouseDown(e);
        }

        /// <summary>
        /// If Access Denied occurs during mouse up, the event above is thrown
        /// </summary>
        /// <param name="e">event args</param>
        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            // Check class access in case the permission is high
            if (!UserCanAccess(this, null))
            {
                // Raises the AccessDenied event (user cannot access tag)
                RaiseAccessDenied(null);

                // Blocks default behavior
                e.Handled = true;
                // A denial on release also skips the OnRelease and WhileIsPush release handlers.
                // If access is lost between press and release, a WhileIsPush tag keeps the pressed
                // value.
                return;
            }
            base.OnPreviewMouseUp(e);
        }
        #endregion

        /// <summary>
        /// Provides a static instance of the ExceptionLogger for logging exceptions in the application.
        /// This allows any static or instance context to access a shared logger without needing explicit injection.
        /// It is optional to set this property.
        /// </summary>
        public static ExceptionLogger ExceptionLogger { get; set; }

        #region Public Methods - Data Setting
        /// <summary>
        /// Button that has a single action, such as getting an opcua tag to true/false when the mouse button is pressed
        /// </summary>
        /// <param name="tagOpc">OPC opcUs tag variable to be operated on</param>
        /// <param name="valueToSet">Method or value to be set in the variable</param>
        /// <param name="result">Default: null = Check the value in the StateResult switch case</param>
        /// <exception cref="ArgumentNullException"></exception>
        public void OnPush(OpcUaClient.OpcItem tagOpc, object valueToSet = null, SetVal result = null)
        {
            if (tagOpc == null)
                throw new ArgumentNullException(nameof(tagOpc));

            // A null valueToSet means SetTrue, so OnPush(tag) writes true on press, and null
            // itself cannot be written this way.
            if (valueToSet is null)
                valueToSet = StateResult.SetTrue;

            // Obtain or create per-button operations object
            var operations = GetOrCreateOperations(this);

            // Replace existing handler if present
            if (operations.ListOnPush.TryGetValue(tagOpc.Name, out var existing))
            {
                if (existing.IsPressed != null)
                    this.PreviewMouseDown -= existing.IsPressed;

                var canRemove = existing.Item;
                // This balances the AddControl of the replaced registration before the new
                // registration adds the button again below.
                if (canRemove is not null)
                    canRemove.RemoveControl(this);

                operations.ListOnPush.Remove(tagOpc.Name);
            }

            var opClick = new OperationClick();

            // Set the item's control to this button
            tagOpc.AddControl(this);

            // Below is the event handler that handles the operation
            opClick.IsPressed = (sender, e) =>
            {
                // The sender is this button, since the handler is attached to it. Access is
                // checked per tag on every press, after the class-level check in
                // OnPreviewMouseDown.
                if (!UserCanAccess(sender, tagOpc))
                {
                    RaiseAccessDenied(tagOpc);
                    return;
                }
                // Failures are logged only when ExceptionLogger is set. Otherwise they are dropped
                // and the button keeps working.
                try { opClick.SetTagOpc(result); }
                catch (Exception ex) { ExceptionLogger?.LogException(ex); }
            };
            opClick.Item = tagOpc;
            opClick.ValueToSet = valueToSet;

            operations.ListOnPush[tagOpc.Name] = opClick;

            // PreviewMouseDown is raised for every mouse button, so right and middle presses also
            // write the tag.
            this.PreviewMouseDown += opClick.IsPressed;
        }

        /// <summary>
        /// Button that has a single action, such as getting an opcua tag to true/false when the mouse button is released
        /// </summary>
        /// <param name="tagOpc">OPC opcUs tag variable to be operated on</param>
        /// <param name="valueToSet">Method or value to be set in the variable</param>
        /// <param name="result">Default: null = Check the value in the StateResult switch case</param>
        /// <exception cref="ArgumentNullException"></exception>
        public void OnRelease(OpcUaClient.OpcItem tagOpc, object valueToSet = null, SetVal result = null)
        {
            if (tagOpc == null)
                throw new ArgumentNullException(nameof(tagOpc));

            if (valueToSet is null)
                valueToSet = StateResult.SetTrue;

            var operations = GetOrCreateOperations(this);

            if (operations.ListOnRelease.TryGetValue(tagOpc.Name, out var existing))
            {
                if (existing.IsReleased != null)
                    this.PreviewMouseUp -= existing.IsReleased;

                var canRemove = existing.Item;
                if (canRemove is not null)
                    canRemove.RemoveControl(this);

                operations.ListOnRelease.Remove(tagOpc.Name);
            }

            var opRelease = new OperationClick();

            // Set the item's Owner Control to this button
            tagOpc.AddControl(this);

            opRelease.IsReleased = (sender, e) =>
            {
                if (!UserCanAccess(sender, tagOpc))
                {
                    RaiseAccessDenied(tagOpc);
                    return;
                }
                try { opRelease.SetTagOpc(result); }
                catch (Exception ex) { ExceptionLogger?.LogException(ex); }
            };
            opRelease.Item = tagOpc;
            opRelease.ValueToSet = valueToSet;

            operations.ListOnRelease[tagOpc.Name] = opRelease;

            this.PreviewMouseUp += opRelease.IsReleased;
        }

        /// <summary>
        /// Button that has a single action, such as getting an opcua tag to true/false by pressing the "Click" method
        /// </summary>
        /// <param name="tagOpc">OPC opcUs tag variable to be operated on</param>
        /// <param name="valueToSet">Method or value to be set in the variable</param>
        /// <param name="result">Default: null = Check the value in the StateResult switch case</param>
        /// <exception cref="ArgumentNullException"></exception>
        public void OnClick(OpcUaClient.OpcItem tagOpc, object valueToSet = null, SetVal result = null)
        {
            if (tagOpc == null)
                throw new ArgumentNullException(nameof(tagOpc));

            if (valueToSet is null)
                valueToSet = StateResult.SetTrue;

            var operations = GetOrCreateOperations(this);

            if (operations.ListOnClick.TryGetValue(tagOpc.Name, out var existing))
            {
                if (existing.IsClicked != null)
                    this.Click -= existing.IsClicked;

                var canRemove = existing.Item;
                if (canRemove is not null)
                    canRemove.RemoveControl(this);

                operations.ListOnClick.Remove(tagOpc.Name);
            }

            var opClick = new OperationClick();

            // Set the item's Owner Control to this button
            tagOpc.AddControl(this);

            opClick.IsClicked = (sender, e) =>
            {
                // Keyboard and UI automation also raise Click without passing through the mouse
                // overrides, so on those paths this per-tag check is the only access check.
                if (!UserCanAccess(sender, tagOpc))
                {
                    RaiseAccessDenied(tagOpc);
                    return;
                }
                try { opClick.SetTagOpc(result); }
                catch (Exception ex) { ExceptionLogger?.LogException(ex); }
            };
            opClick.Item = tagOpc;
            opClick.ValueToSet = valueToSet;

            operations.ListOnClick[tagOpc.Name] = opClick;

            this.Click += opClick.IsClicked;
        }

        /// <summary>
        /// Button that has two actions, such as getting an opcua tag to true/false while pressing the "TouchDown" method
        /// and restoring the previous value of the variable when the button is released with the "TouchUp"
        /// </summary>
        /// <param name="tagOpc">OPC tag (bool) variable to be operated on</param>
        /// <param name="valueToSet">Method or value to be set in the variable</param>
        /// <param name="result">Default: null = The variable will be set to true or false, according to the logic of StateResult class </param>
        /// <param name="onRelease">Default: null = The variable will be restored to the value it had before the press </param>
        /// <exception cref="ArgumentNullException"></exception>
        public void WhileIsPush(OpcUaClient.OpcItem tagOpc, object valueToSet = null, SetVal result = null, SetVal onRelease = null)
        {
            if (tagOpc == null)
                throw new ArgumentNullException(nameof(tagOpc));

            // WhileIsPush defaults to SetInvr: the press writes the inverse of the current bool
            // and the release writes back the captured value. The tag must hold a bool.
            if (valueToSet is null)
                valueToSet = StateResult.SetInvr;

            var operations = GetOrCreateOperations(this);

            if (operations.ListWhileIsPush.TryGetValue(tagOpc.Name, out var existing))
            {
                if (existing.IsPressed != null)
                    this.PreviewMouseDown -= existing.IsPressed;
                if (existing.IsReleased != null)
                    this.PreviewMouseUp -= existing.IsReleased;

                var canRemove = existing.Item;
                if (canRemove is not null)
                    canRemove.RemoveControl(this);

                operations.ListWhileIsPush.Remove(tagOpc.Name);
            }

            var opClick = new OperationClick();

            // Set the item's Owner Control to this button
            tagOpc.AddControl(this);

            opClick.IsPressed = (sender, e) =>
            {
                if (!UserCanAccess(sender, tagOpc))
                {
                    RaiseAccessDenied(tagOpc);
                    return;
                }
                try
                {
                    // The value is captured before the write so that release restores the value
                    // from before this press. For example, false, then a press with SetInvr writes
                    // true, then release writes false again.
                    opClick.PreviousValue = tagOpc.Value; // Get the previous value of the item (for situations from "ValueToSet" as StateResult)
                    opClick.IsPreviousCaptured = true;
                    opClick.SetTagOpc(result);            // Set variable
                }
                catch (Exception ex) { ExceptionLogger?.LogException(ex); }
            };

            opClick.IsReleased = (sender, e) =>
            {
                if (!UserCanAccess(sender, tagOpc))
                {
                    RaiseAccessDenied(tagOpc);
                    return;
                }
                // When onRelease is supplied, that delegate replaces the restore and PreviousValue
                // is not written.
                try { opClick.RestorePreviousValue(onRelease); }
                catch (Exception ex) { ExceptionLogger?.LogException(ex); }
            };

            opClick.Item = tagOpc;
            opClick.ValueToSet = valueToSet;

            operations.ListWhileIsPush[tagOpc.Name] = opClick;

            this.PreviewMouseDown += opClick.IsPressed;
            this.PreviewMouseUp += opClick.IsReleased;
        }

        /// <summary>
        /// Removes a OnRelease handler
        /// </summary>
        /// <param name="tagOpc">OPC tag</param>
        /// <exception cref="ArgumentNullException"></exception>
        public void RemoveOfRelease(OpcUaClient.OpcItem tagOpc)
        {
            if (tagOpc == null)
                throw new ArgumentNullException(nameof(tagOpc));

            if (buttonOperations is null)
                return;

            if (buttonOperations.ListOnRelease.TryGetValue(tagOpc.Name, out var existing))
            {
                if (existing.IsReleased != null)
                    this.PreviewMouseUp -= existing.IsReleased;

                var canRemove = existing.Item;
                if (canRemove is not null)
                    canRemove.RemoveControl(this);

                buttonOperations.ListOnRelease.Remove(tagOpc.Name);
            }
        }

        /// <summary>
        /// Removes a OnPush handler
        /// </summary>
        /// <param name="tagOpc">OPC tag</param>
        /// <exception cref="ArgumentNullException"></exception>
        public void RemoveOfPush(OpcUaClient.OpcItem tagOpc)
        {
            if (tagOpc == null)
                throw new ArgumentNullException(nameof(tagOpc));

            if (buttonOperations is null)
                return;

            if (buttonOperations.ListOnPush.TryGetValue(tagOpc.Name, out var existing))
            {
                if (existing.IsPressed != null)
                    this.PreviewMouseDown -= existing.IsPressed;

                var canRemove = existing.Item;
                if (canRemove is not null)
                    canRemove.RemoveControl(this);

                buttonOperations.ListOnPush.Remove(tagOpc.Name);
            }
        }

        /// <summary>
        /// Removes a OnClick handler
        /// </summary>
        /// <param name="tagOpc">OPC tag</param>
        /// <exception cref="ArgumentNullException"></exception>
        public void RemoveOfClick(OpcUaClient.OpcItem tagOpc)
        {
            if (tagOpc == null)
                throw new ArgumentNullException(nameof(tagOpc));

            if (buttonOperations is null)
                return;

            if (buttonOperations.ListOnClick.TryGetValue(tagOpc.Name, out var existing))
            {
                if (existing.IsClicked != null)
                    this.Click -= existing.IsClicked;

                var canRemove = existing.Item;
                if (canRemove is not null)
                    canRemove.RemoveControl(this);

                buttonOperations.ListOnClick.Remove(tagOpc.Name);
            }
        }

        /// <summary>
        /// Removes a WhileIsPush handler
        /// </summary>
        /// <param name="tagOpc">OPC tag</param>
        /// <exception cref="ArgumentNullException"></exception>
        public void RemoveOfWhileIsPush(OpcUaClient.OpcItem tagOpc)
        {
            if (tagOpc == null)
                throw new ArgumentNullException(nameof(tagOpc));

            if (buttonOperations is null)
                return;

            if (buttonOperations.ListWhileIsPush.TryGetValue(tagOpc.Name, out var existing))
            {
                if (existing.IsPressed != null)
                    this.PreviewMouseDown -= existing.IsPressed;
                if (existing.IsReleased != null)
                    this.PreviewMouseUp -= existing.IsReleased;

                var canRemove = existing.Item;
                if (canRemove is not null)
                    canRemove.RemoveControl(this);

                buttonOperations.ListWhileIsPush.Remove(tagOpc.Name);
            }
        }

        /// <summary>
        /// Change the background color based on the OPC tag's state.
        /// Updates the visual state whenever the OPC item value changes.
        /// </summary>
        /// <param name="opc">OPC tag of the button. Defines if button is in the triggered state</param>
        /// <param name="trigValue">Value that triggers the state</param>
        /// <param name="setValBackground">Background brush applied when button state is true</param>
        /// <param name="setValOpacityMask">OpacityMask brush applied when button state is true</param>
        /// <param name="pathBinding">Default: "". Variable to be compared to trigValue. Example: "Value.asBool"</param>
        /// <param name="expression">Default: null. Expression that supplies the value to compare with</param>
        public void AddStateBackground(OpcUaClient.OpcItem opc, object trigValue,
            Brush setValBackground, Brush setValOpacityMask,
            string pathBinding = "", Evaluation expression = null)
        {
            if (opc is null)
                throw new ArgumentNullException(nameof(opc));

            var operations = GetOrCreateOperations(this);

            // If a previous trigger exists for the same OPC name, properly detach and remove it
            if (operations.TriggersCollectionBackground.TryGetValue(opc.Name, out var prevTrig))
            {
                prevTrig.Detach();
                operations.TriggersCollectionBackground.Remove(opc.Name);

                // This balances the AddControl of the replaced trigger, and AddControl is called
                // again below for the new one.
                opc.RemoveControl(this);
            }

            // Ensure the ORIGINAL visuals are captured exactly once per button instance
            StoreOriginalVisualsIfNeeded(this, operations);

            // Define evaluation action that applies visuals on the UI thread via Dispatcher
            var evaluate = new Action(() =>
            {
                // The trigger is looked up by name when the queued action runs. An evaluation
                // queued before removal therefore does nothing, and one queued before a
                // replacement applies the new trigger.
                var currentOperations = this.buttonOperations;
                if (currentOperations is null)
                    return;

                if (currentOperations.TriggersCollectionBackground.TryGetValue(opc.Name, out var trig))
                {
                    // Delegate actual comparison & application to the trigger, passing the stored original visuals
                    trig.EvaluateAndApply(currentOperations.OriginalBackground, currentOperations.OriginalOpacityMask);
                }
            });

            // Create trigger
            var trigger = new StateBackground(opc, trigValue,
                setValBackground, setValOpacityMask,
                this, pathBinding, evaluate);

            // This is called only when an expression is given. trigValue then serves as the
            // fallback when the expression throws.
            if (!(expression is null))
                trigger.SetValue(trigValue, expression);

            opc.AddControl(this);

            // Store and trigger initial evaluation
            operations.TriggersCollectionBackground[opc.Name] = trigger;
            // This runs synchronously on the calling thread and sets Background directly, so
            // AddStateBackground must be called on the button's UI thread.
            evaluate();
        }

        /// <summary>
        /// Removes a StateTrigger from the button, detaching its event handler and removing it from collections
        /// </summary>
        /// <param name="opc">OPC item to remove</param>
        public void RemoveTriggerBackground(OpcUaClient.OpcItem opc)
        {
            if (opc is null)
                throw new ArgumentNullException(nameof(opc));


            var operations = buttonOperations;
            if (operations is null)
                return;

            if (operations.TriggersCollectionBackground.TryGetValue(opc.Name, out var state))
            {
                state.Detach();
                operations.TriggersCollectionBackground.Remove(opc.Name);
            }

            // RemoveControl runs even when no trigger was registered under this name.
            opc.RemoveControl(this);
        }

        #endregion
    }
}
