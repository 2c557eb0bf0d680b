/*
 * Wires a WPF button to OPC UA tag writes. OnPush, OnRelease and OnClick each build an
 * OperationClick for one tag, keyed by the tag's name, and subscribe its handler to
 * PreviewMouseDown, PreviewMouseUp or Click. The Remove methods look up that same entry to
 * unsubscribe it. On each event the optional UserRights check runs first, then SetTagOpc either
 * runs the caller's custom action or writes the configured value into the tag.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CoreToolKit.Com.OpcUa;

namespace Valrolor.UI
{
    public class ButtonVALROLOR : Button
    {
        /// <summary>
        /// Returning false blocks the write; when UserRights is null, `null is false` evaluates
        /// false, so every event writes.
        /// </summary>
        internal delegate bool ManageUserRights();
        internal ManageUserRights UserRights;
        private readonly System.Collections.Generic.Dictionary<string, OperationClick> listOnRelease = new System.Collections.Generic.Dictionary<string, OperationClick>();
        private readonly System.Collections.Generic.Dictionary<string, OperationClick> listOnPush = new System.Collections.Generic.Dictionary<string, OperationClick>();
        private readonly System.Collections.Generic.Dictionary<string, OperationClick> listOnClick = new System.Collections.Generic.Dictionary<string, OperationClick>();
        private readonly System.Collections.Generic.Dictionary<string, OperationClick> listWhileIsPush = new System.Collections.Generic.Dictionary<string, OperationClick>();

        /// <summary>
        /// One registration: the handler subscribed to the button, the tag it writes and what to
        /// write.
        /// </summary>
        private class OperationClick
        {
            public MouseButtonEventHandler IsPressed { get; set; }
            public RoutedEventHandler IsClicked { get; set; }
            public MouseButtonEventHandler IsReleased { get; set; }
            public OpcUaClient.OpcItem Item { get; set; }
            public object ValueToSet { get; set; }
            public object PreviousValue { get; set; }
            /// <summary>
            /// A custom action replaces the tag write entirely. Otherwise a StateResult value is
            /// interpreted, and any other value is assigned to Item.Value as is.
            /// </summary>
            public void SetTagOpc(Action customAction = null)
            {
                if (customAction is not null)
                {
                    customAction.Invoke();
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

                            // Reads the tag's current value as a bool and writes its negation. A
                            // non-bool value throws InvalidCastException and a null one throws
                            // NullReferenceException.
                            case StateResult.SetInvr:
                                Item.Value = !(bool)Item.Value;
                                break;
                        }

                        break;

                    default:
                        Item.Value = ValueToSet;
                        break;
                }
            }
            /// <summary>
            /// Runs the custom action if given, otherwise writes PreviousValue back to the tag.
            /// </summary>
            public void RestorePreviousValue(Action customAction = null)
            {
                if (customAction is not null)
                {
                    customAction.Invoke();
                    return;
                }

                Item.Value = PreviousValue;
            }
        }

        /// <summary>
        /// Registers a write on mouse down. A null valueToSet becomes StateResult.SetTrue.
        /// Registering a second tag with the same Name throws, because Dictionary.Add rejects
        /// duplicate keys.
        /// </summary>
        public void OnPush(OpcUaClient.OpcItem tagOpc, object valueToSet = null, Action customAction = null)
        {
            OperationClick operation = new();
            valueToSet ??= StateResult.SetTrue;
            operation.IsPressed += (sender, args) =>
            {
                if (UserRights?.Invoke() is false)
                    return;

                operation.SetTagOpc(customAction);
            };
            operation.Item = tagOpc;
            operation.ValueToSet = valueToSet;
            listOnPush.Add(tagOpc.Name, operation);
            // PreviewMouseDown is a tunnelling event raised for any mouse button, before the
            // Button handles the press itself.
            PreviewMouseDown += operation.IsPressed;
        }
        /// <summary>
        /// Same as OnPush, but the write happens on PreviewMouseUp.
        /// </summary>
        public void OnRelease(OpcUaClient.OpcItem tagOpc, object valueToSet = null, Action customAction = null)
        {
            OperationClick operation = new();
            valueToSet ??= StateResult.SetTrue;
            operation.IsReleased += (sender, args) =>
            {
                if (UserRights?.Invoke() is false)
                    return;

                operation.SetTagOpc(customAction);
            };
            operation.Item = tagOpc;
            operation.ValueToSet = valueToSet;
            listOnRelease.Add(tagOpc.Name, operation);
            PreviewMouseUp += operation.IsReleased;
        }
        /// <summary>
        /// Same as OnPush, but subscribes to Click, so the write follows the Button's own click
        /// logic, including keyboard activation.
        /// </summary>
        public void OnClick(OpcUaClient.OpcItem tagOpc, object valueToSet = null, Action customAction = null)
        {
            OperationClick operation = new();
            valueToSet ??= StateResult.SetTrue;
            operation.IsClicked += (sender, args) =>
            {
                if (UserRights?.Invoke() is false)
                    return;

                operation.SetTagOpc(customAction);
            };
            operation.Item = tagOpc;
            operation.ValueToSet = valueToSet;
            listOnClick.Add(tagOpc.Name, operation);
            Click += operation.IsClicked;
        }
        /// <summary>
        /// Unsubscribes the exact delegate stored at registration. If no entry exists under the
        /// tag's Name, nothing happens.
        /// </summary>
        public void RemoveOnRelease(OpcUaClient.OpcItem tagOpc)
        {
            if (listOnRelease.TryGetValue(tagOpc.Name, out OperationClick btnTagOPC))
            {
                PreviewMouseUp -= btnTagOPC.IsReleased;
                listOnRelease.Remove(tagOpc.Name);
            }
        }
        public void RemoveOnPush(OpcUaClient.OpcItem tagOpc)
        {
            if (listOnPush.TryGetValue(tagOpc.Name, out OperationClick btnTagOPC))
            {
                PreviewMouseDown -= btnTagOPC.IsPressed;
                listOnPush.Remove(tagOpc.Name);
            }
        }
        public void RemoveOnClick(OpcUaClient.OpcItem tagOpc)
        {
            if (listOnClick.TryGetValue(tagOpc.Name, out OperationClick btnTagOPC))
            {
                Click -= btnTagOPC.IsClicked;
                listOnClick.Remove(tagOpc.Name);
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the calling member's name as the property name.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
