/*
 * Reads and writes device settings (mnemonics), edits spreadsheet cells, switches operation mode
 * and turns device notifications into Rx streams, all over a vision domain and a system domain.
 * Reads and writes go through the vision domain and translate communication codes and mnemonic
 * statuses into SDK status enums; when the vision domain is null, each public call returns a
 * failed or default result instead of throwing. The edit and mode streams are created lazily on
 * first access, which is also when callbacks are subscribed to the domains. Reinitialize moves
 * those subscriptions onto new domains while keeping the same subjects, so existing subscribers
 * keep receiving events after a reconnect.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive.Linq;
using System.Reactive.Subjects;

using Keyence.VSSdk.Comm;
using Keyence.VSSdk.Comm.Data;
using Keyence.VSSdk.Comm.Domain;
using Keyence.VSSdk.Infrastructure;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Keyence.VSSdk
{
    /// <summary>
    /// Object that provides the capability related to reading of the device's settings and operation of the GUI.
    /// </summary>
    public class VSParamAccess
    {
        /// <summary>
        /// Swapped by Reinitialize; the null checks in the public methods turn a missing domain
        /// into a failure status rather than an exception.
        /// </summary>
        private VisionDomain _visionDomain;
        private SystemDomain _systemDomain;
        /// <summary>
        /// Stays null until EditStream is first read; Reinitialize uses its non-null state to
        /// decide whether edit callbacks must be moved to the new domains.
        /// </summary>
        private Subject<VSEditEvent> _editSubject;
        /// <summary>
        /// Stays null until OperationModeStream is first read; Reinitialize uses it the same way
        /// for the mode-changed subscription.
        /// </summary>
        private Subject<VSOperationState> _modeSubject;
        /// <summary>
        /// Kept in a field so that the same delegate instance that was subscribed can later be
        /// handed to the unsubscribe call.
        /// </summary>
        private Action<string> _systemEditCallback;
        /// <summary>
        /// Unlike the system callback, this one serializes operation details without indentation.
        /// </summary>
        private Action<string> _visionEditCallback;

        /// <summary>
        /// Subscribes to nothing; device events are requested only once a stream property is read.
        /// </summary>
        internal VSParamAccess(VisionDomain visionDomain, SystemDomain systemDomain)
        {
            _visionDomain = visionDomain;
            _systemDomain = systemDomain;
        }

        /// <summary>
        /// Unsubscribing must happen before the fields are overwritten, because afterwards the old
        /// domain references are gone and their callbacks could not be removed.
        /// </summary>
        internal void Reinitialize(VisionDomain newVisionDomain, SystemDomain newSystemDomain)
        {
            if (_editSubject != null)
            {
                _systemDomain?.UnsubscribeEditMonitoringEvent(_systemEditCallback);
                _visionDomain?.UnsubscribeEditMonitoringEvent(_visionEditCallback);
            }

            if (_modeSubject != null)
            {
                _visionDomain?.UnsubscribeOperationModeChangedEvent(OnOperationModeChangedEvent);
            }

            // The subjects are not replaced, so anyone subscribed to EditStream or
            // OperationModeStream stays subscribed across the swap.
            _visionDomain = newVisionDomain;
            _systemDomain = newSystemDomain;

            if (_editSubject != null)
            {
                // Fresh callbacks are stored so that the next Reinitialize can unsubscribe exactly
                // these from the new domains.
                _systemEditCallback = json => PublishEvents(json, Formatting.Indented);
                _systemDomain?.SubscribeEditMonitoringEvent(_systemEditCallback);

                _visionEditCallback = json => PublishEvents(json, Formatting.None);
                _visionDomain?.SubscribeEditMonitoringEvent(_visionEditCallback);
            }

            if (_modeSubject != null)
            {
                _visionDomain?.SubscribeOperationModeChangedEvent(OnOperationModeChangedEvent);
            }
        }

        /// <summary>
        /// Observable stream of edit events. Subscribe to receive information about all the editing
        /// performed by other clients.
        /// </summary>
        public IObservable<VSEditEvent> EditStream
        {
            get
            {
                // The first read creates the subject and subscribes both domains; later reads
                // reuse the same subject without subscribing again.
                if (_editSubject == null)
                {
                    _editSubject = new Subject<VSEditEvent>();

                    _systemEditCallback = json => PublishEvents(json, Formatting.Indented);
                    _visionEditCallback = json => PublishEvents(json, Formatting.None);
                    _systemDomain?.SubscribeEditMonitoringEvent(_systemEditCallback);
                    _visionDomain?.SubscribeEditMonitoringEvent(_visionEditCallback);
                }

                // AsObservable hides the Subject, so callers can subscribe but cannot push events
                // or complete the stream.
                return _editSubject.AsObservable();
            }
        }

        /// <summary>
        /// Retrieves a mnemonic value from the device. You can obtain the address, i.e., the character string that specifies the setting item
        /// on the GUI pane, by checking with <see cref="VSMnemonicSchema"/>.
        /// </summary>
        /// <typeparam name="T">Type of the mnemonic value</typeparam>
        /// <param name="mnemonic">Address of the mnemonic</param>
        /// <returns>Mnemonic value object</returns>
        public VSMnemonicValue<T> GetValue<T>(VSMnemonic mnemonic)
        {
            // Without a vision domain no request is made and the result carries the type's default
            // value.
            if (_visionDomain == null)
            {
                return new VSMnemonicValue<T>(VSGetStatus.Failed, default(T));
            }

            (CommResponseCode response, int status, string value) = _visionDomain.GetValue(mnemonic.Value);
            // Forbidden is checked before the mnemonic status, so a refused request always reports
            // NotPermit.
            if (response == CommResponseCode.Forbidden)
            {
                return new VSMnemonicValue<T>(VSGetStatus.NotPermit, default(T));
            }

            // The raw integer status is cast to MnemonicStatus and mapped; any mapped status other
            // than Success is returned unchanged with a default value.
            var getStatus = ((MnemonicStatus)status).ToGetStatus();
            if (getStatus != VSGetStatus.Success)
            {
                return new VSMnemonicValue<T>(getStatus, default(T));
            }

            // Even a successful status is reported as Failed when the device sent no value.
            if (value == null)
            {
                return new VSMnemonicValue<T>(VSGetStatus.Failed, default(T));
            }

            // For example, "12" read as int gives Success with 12, while "1.5" read as int throws
            // during integer parsing and becomes TypeError.
            try
            {
                // The device value arrives as a string and is converted with the invariant culture.
                // A value that cannot convert to T reports TypeError instead of throwing.
                var converted = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                return new VSMnemonicValue<T>(VSGetStatus.Success, converted);
            }
            catch
            {
                return new VSMnemonicValue<T>(VSGetStatus.TypeError, default(T));
            }
        }

        /// <summary>
        /// Sets a mnemonic value to the device.
        /// </summary>
        /// <typeparam name="T">Type of the mnemonic value</typeparam>
        /// <param name="mnemonic">Address of the mnemonic</param>
        /// <param name="value">Value to be set</param>
        /// <returns>Processing result</returns>
        public VSEditStatus SetValue<T>(VSMnemonic mnemonic, T value)
        {
            // The value is sent as $"{value}", formatted with the invariant culture, which
            // turns null into an empty string.
            if (_visionDomain == null)
            {
                // With no vision domain, nothing is sent to the device.
                return VSEditStatus.Failed;
            }

            (CommResponseCode response, string editJudge) =
                _visionDomain.SetValue(mnemonic.Value, FormattableString.Invariant($"{value}"));

            // A Forbidden response yields NotPermit without looking at the edit judgment.
            if (response == CommResponseCode.Forbidden)
            {
                return VSEditStatus.NotPermit;
            }

            // Otherwise the device's edit judgment string is parsed and mapped to an edit status.
            return editJudge.Parse().ToEditStatus();
        }

        /// <summary>
        /// Sets a cell formula of the spreadsheet application.
        /// </summary>
        /// <param name="cellAddress">Cell address (e.g., "A0", "BA10")</param>
        /// <param name="formula">Cell formula (empty string to remove the cell)</param>
        /// <returns>Processing result</returns>
        public VSEditStatus SetCellFormula(VSCellAddress cellAddress, VSCellFormula formula)
        {
            if (_visionDomain == null)
            {
                return VSEditStatus.Failed;
            }

            (VSEditStatus addrStatus, HashSet<string> knownAddresses) = FetchCellAddresses();
            // A null set means the occupied addresses could not be read; the status explaining why
            // (NotPermit, Failed or ServerIsUnreachable) is passed through.
            if (knownAddresses == null)
            {
                return addrStatus;
            }

            // HashSet uses ordinal, case-sensitive matching by default, so "a0" does not match an
            // occupied "A0".
            bool exists = knownAddresses.Contains(cellAddress.Value);

            // An empty formula means removal, and a null formula cannot reach here because
            // VSCellFormula stores null as an empty string.
            if (string.IsNullOrEmpty(formula.Value))
            {
                if (!exists)
                {
                    // Removing a cell that is not occupied counts as success and sends nothing to
                    // the device.
                    return VSEditStatus.Success;
                }

                var removeReq = new JObject
                {
                    ["schemaType"] = "ActionWorksheetRemove",
                    ["path"] = "Worksheet.Input.Worksheet.Remove",
                    ["address"] = cellAddress.Value
                };
                return _visionDomain.PostAction(removeReq.ToString()).Parse().ToEditStatus();
            }

            // A cell that does not exist yet is created together with its formula in a single
            // insert action.
            if (!exists)
            {
                var insertReq = new JObject
                {
                    ["schemaType"] = "ActionWorksheetInsert",
                    ["path"] = "Worksheet.Input.Worksheet.Insert",
                    ["address"] = cellAddress.Value,
                    ["formula"] = formula.Value
                };
                return _visionDomain.PostAction(insertReq.ToString()).Parse().ToEditStatus();
            }

            // An existing cell has its formula written through its own mnemonic, for example
            // "BA10.Input.Formula" for address "BA10".
            return SetValue(new VSMnemonic($"{cellAddress.Value}.Input.Formula"), formula.Value);
        }

        /// <summary>
        /// Sets multiple cell formulas of the spreadsheet application in a single save operation.
        /// Each entry must include an address and either a formula (to add or modify) or an empty string (to remove the cell).
        /// </summary>
        /// <param name="cellFormulas">Collection of cell address and formula pairs to set</param>
        /// <returns>Processing result</returns>
        public VSEditStatus SetCellFormulas(IEnumerable<VSCellFormulaEntry> cellFormulas)
        {
            // A null collection fails before any request is made, so no transaction is opened.
            if (cellFormulas == null)
            {
                return VSEditStatus.Failed;
            }

            if (_visionDomain == null)
            {
                return VSEditStatus.Failed;
            }

            (VSEditStatus addrStatus, HashSet<string> knownAddresses) = FetchCellAddresses();
            if (knownAddresses == null)
            {
                return addrStatus;
            }

            // Group all cell edits into a single transaction.
            var status = _visionDomain.BeginTransaction().Parse().ToEditStatus();
            // Any status from opening the transaction other than Success is collapsed to Failed.
            if (status != VSEditStatus.Success)
            {
                return VSEditStatus.Failed;
            }

            // Set only after a successful commit; the finally block relies on it to decide whether
            // to discard.
            bool committed = false;
            try
            {
                // knownAddresses is updated as entries succeed, so later entries see earlier ones:
                // with A0 absent, ("A0","=1") then ("A0","=2") inserts first and then updates the
                // formula through SetValue.
                foreach (VSCellFormulaEntry entry in cellFormulas)
                {
                    VSEditStatus st;
                    if (string.IsNullOrEmpty(entry.Formula.Value))
                    {
                        // Removing an unoccupied address is skipped, just as in SetCellFormula.
                        if (!knownAddresses.Contains(entry.Address.Value))
                        {
                            continue;
                        }

                        var removeReq = new JObject
                        {
                            ["schemaType"] = "ActionWorksheetRemove",
                            ["path"] = "Worksheet.Input.Worksheet.Remove",
                            ["address"] = entry.Address.Value
                        };
                        st = _visionDomain.PostAction(removeReq.ToString()).Parse().ToEditStatus();
                        if (st == VSEditStatus.Success)
                        {
                            knownAddresses.Remove(entry.Address.Value);
                        }
                    }
                    else if (!knownAddresses.Contains(entry.Address.Value))
                    {
                        var insertReq = new JObject
                        {
                            ["schemaType"] = "ActionWorksheetInsert",
                            ["path"] = "Worksheet.Input.Worksheet.Insert",
                            ["address"] = entry.Address.Value,
                            ["formula"] = entry.Formula.Value
                        };
                        st = _visionDomain.PostAction(insertReq.ToString()).Parse().ToEditStatus();
                        if (st == VSEditStatus.Success)
                        {
                            knownAddresses.Add(entry.Address.Value);
                        }
                    }
                    else
                    {
                        st = SetValue(new VSMnemonic($"{entry.Address.Value}.Input.Formula"), entry.Formula.Value);
                    }

                    // The first failing entry ends the batch with its own status, and the finally
                    // block discards the transaction.
                    if (st != VSEditStatus.Success)
                    {
                        return st;
                    }
                }

                VSEditStatus commitResult =
                    _visionDomain.CommitTransaction().Parse().ToEditStatus();

                if (commitResult == VSEditStatus.Success)
                {
                    committed = true;
                }

                // A commit that does not succeed returns its status and leaves committed false, so
                // the transaction is discarded.
                return commitResult;
            }
            finally
            {
                // This also runs when an exception leaves the loop, including one thrown while
                // enumerating the caller's collection.
                if (!committed)
                {
                    _visionDomain.DiscardTransaction();
                }
            }
        }

        /// <summary>
        /// Enumerates addresses currently occupied on the spreadsheet application.
        /// Returns (Success, set) on success, (code, null) when the set cannot be retrieved.
        /// </summary>
        private (VSEditStatus status, HashSet<string> addresses) FetchCellAddresses()
        {
            // The cell count is read first, because addresses can only be requested by index.
            VSMnemonicValue<int> numberOfCells = GetValue<int>(
                new VSMnemonic("Worksheet.Input.Worksheet.NumberOfCells"));
            // Only NotPermit is kept distinct; every other read failure, including TypeError,
            // becomes Failed.
            if (numberOfCells.Status == VSGetStatus.NotPermit)
            {
                return (VSEditStatus.NotPermit, null);
            }

            if (numberOfCells.Status != VSGetStatus.Success)
            {
                return (VSEditStatus.Failed, null);
            }

            int count = numberOfCells.Value;
            // With no cells, the second request is skipped.
            if (count == 0)
            {
                return (VSEditStatus.Success, new HashSet<string>());
            }

            // For a count of 3 this builds Address[0], Address[1] and Address[2], which are then
            // fetched in a single GetValues call.
            var mnemonics = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                mnemonics.Add($"Worksheet.Input.Worksheet.Address[{i}]");
            }

            (CommResponseCode response, List<(int, string)> values) =
                _visionDomain.GetValues(mnemonics);

            // A null list means the whole request failed; Forbidden maps to NotPermit and anything
            // else is treated as an unreachable server.
            if (values == null)
            {
                return (response == CommResponseCode.Forbidden
                    ? VSEditStatus.NotPermit
                    : VSEditStatus.ServerIsUnreachable, null);
            }

            var addresses = new HashSet<string>();
            foreach ((int status, string value) in values)
            {
                // Entries with a failed status or a null value are dropped, so the set can hold
                // fewer addresses than the reported count.
                if (((MnemonicStatus)status).ToGetStatus() == VSGetStatus.Success && value != null)
                {
                    addresses.Add(value);
                }
            }

            return (VSEditStatus.Success, addresses);
        }

        /// <summary>
        /// Gets the operation state of the device.
        /// </summary>
        /// <returns>Operation state</returns>
        public VSOperationState GetOperationState()
        {
            // Without a vision domain, a fixed Run/Free state is returned rather than a failure.
            if (_visionDomain == null)
            {
                return new VSOperationState(VSOperationMode.Run, VSEditPrivilege.Free);
            }

            (string mode, string privilege) = _visionDomain.GetOperationMode();
            return ToOperationState(mode, privilege);
        }

        /// <summary>
        /// Observable stream of operation mode changes.
        /// </summary>
        public IObservable<VSOperationState> OperationModeStream
        {
            get
            {
                if (_modeSubject == null)
                {
                    _modeSubject = new Subject<VSOperationState>();
                    // When the vision domain is null, the subject is still created but receives
                    // nothing until Reinitialize subscribes it to a new domain.
                    _visionDomain?.SubscribeOperationModeChangedEvent(OnOperationModeChangedEvent);
                }

                return _modeSubject.AsObservable();
            }
        }

        /// <summary>
        /// The event body is ignored; it only serves as a trigger, and the current state is read
        /// again with a separate request.
        /// </summary>
        private void OnOperationModeChangedEvent(string body)
        {
            if (_visionDomain == null)
            {
                return;
            }

            (string mode, string privilege) = _visionDomain.GetOperationMode();
            _modeSubject?.OnNext(ToOperationState(mode, privilege));
        }

        private static VSOperationState ToOperationState(string mode, string privilege)
        {
            // Only the exact string "RunMode" maps to Run; any other value, including null, is
            // treated as Setup.
            var operationMode = mode == "RunMode" ? VSOperationMode.Run : VSOperationMode.Setup;
            // Unrecognized or null privilege strings fall back to Free.
            var editPrivilege = privilege switch
            {
                "Owned" => VSEditPrivilege.Owned,
                "Busy" => VSEditPrivilege.Busy,
                _ => VSEditPrivilege.Free,
            };
            return new VSOperationState(operationMode, editPrivilege);
        }

        /// <summary>
        /// Transitions to the setup mode.
        /// </summary>
        /// <returns>Processing result</returns>
        public VSOperationStatus EnterSetupMode()
        {
            if (_visionDomain == null)
            {
                return VSOperationStatus.Failed;
            }

            (CommResponseCode response, string editJudge) =
                _visionDomain.ChangeOperationMode("Misc.Input.OperationMode.Setup");

            // When the request is refused, the refusal is reported as another client holding the
            // edit, without parsing the judgment.
            if (response == CommResponseCode.Forbidden)
            {
                return VSOperationStatus.OtherClientEditing;
            }

            return editJudge.Parse().ToOperationStatus();
        }

        /// <summary>
        /// Transitions to the run mode.
        /// </summary>
        /// <returns>Processing result</returns>
        public VSOperationStatus EnterRunMode()
        {
            if (_visionDomain == null)
            {
                return VSOperationStatus.Failed;
            }

            (CommResponseCode response, string editJudge) =
                _visionDomain.ChangeOperationMode("Misc.Input.OperationMode.Run");

            // Same Forbidden handling as in EnterSetupMode, applied to the run-mode request.
            if (response == CommResponseCode.Forbidden)
            {
                return VSOperationStatus.OtherClientEditing;
            }

            return editJudge.Parse().ToOperationStatus();
        }

        /// <summary>
        /// A single notification can carry several operations, and each one is published as a
        /// separate VSEditEvent that shares the time, host, user and setting.
        /// </summary>
        private void PublishEvents(string json, Formatting detailFormatting)
        {
            var evt = JsonConvert.DeserializeObject<VSEditEventJson>(json);
            // A message without an operations list publishes nothing.
            foreach (JObject op in evt.Operations ?? new List<JObject>())
            {
                // A missing type or target becomes an empty string; Detail is the whole operation
                // object serialized, so it also contains type and target.
                var operation = new VSEditOperation(
                    op["type"]?.Value<string>() ?? string.Empty,
                    op["target"]?.Value<string>() ?? string.Empty,
                    op.ToString(detailFormatting));
                var editEvent = new VSEditEvent(evt.Time, evt.Host, evt.User, evt.Setting, operation);
                // _editSubject is non-null here because these callbacks are only registered after
                // EditStream has created the subject.
                _editSubject.OnNext(editEvent);
            }
        }
    }
}
