/*
 * Keeps a table of keyboard shortcuts for a chromeless window and dispatches matching key presses
 * before the focused element sees them. Each command string maps to one binding holding its
 * gesture, an optional callback and an id for the object that registered it, so bindings can be
 * removed per command or per owner. OnPreviewKeyDown walks the table, skips keys an editable text
 * box would consume, and calls either the binding's callback or the overridable doExecuteShortCut.
 * The table is emptied when a close is not cancelled, and key events that no binding handles fall
 * through to the base handler.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Linq;

namespace Common
{
    public class ChromelessShortCutWindow : ChromelessWindow
    {
        /// <summary>
        /// Receives the command string and returns whether it consumed the key; the return value
        /// becomes KeyEventArgs.Handled.
        /// </summary>
        public delegate bool ShortCutHandler(string sCommand);        
        /// <summary>
        /// Stores one registered shortcut: the gesture to match, the command it fires, the optional
        /// callback, and the id of the owner it was registered for.
        /// </summary>
        protected class ShortCutBinding
        {
            public ShortCutBinding(object regForObject, string sCommand, KeyGesture gesture, ShortCutHandler callback)
            {
                RegObjectId = CreateObjectId(regForObject);
                Gesture = gesture;
                Command = sCommand;
                Callback = callback;
            }

            public KeyGesture Gesture { get; protected set; }            
            public string Command { get; protected set; }            
            public ShortCutHandler Callback { get; protected set; }            
            public string RegObjectId { get; protected set; }

            /// <summary>
            /// Builds the owner id as "root" for null, otherwise as type name, "_" and hash code.
            /// Two objects of one type with equal hash codes therefore share an id and are removed
            /// together by RemoveShortCutsOfObject.
            /// </summary>
            public static string CreateObjectId(object obj)
            {
                if (obj == null)
                    return "root";

                return obj.GetType().ToString() + "_" + obj.GetHashCode().ToString();
            }
        }
        /// <summary>
        /// Keyed by command, so each command has at most one gesture. Several commands may share a
        /// gesture, and the first match in enumeration order fires.
        /// </summary>
        private Dictionary<string, ShortCutBinding> m_aShortCuts;

        public ChromelessShortCutWindow(): base()
        {
            m_aShortCuts = new Dictionary<string, ShortCutBinding>();
        }

        ~ChromelessShortCutWindow()
        {
            RemoveAllShortCuts();
            m_aShortCuts = null;
        }

        /// <summary>
        /// The shorter overloads register under this window with no callback, so these commands
        /// reach doExecuteShortCut.
        /// </summary>
        protected virtual bool AddShortCut(KeyGesture gesture, string sCommand)
        {
            return AddShortCut(this, gesture, sCommand, null);
        }

        protected virtual bool AddShortCut(object regForObject, KeyGesture gesture, string sCommand)
        {
            return AddShortCut(regForObject, gesture, sCommand, null);
        }

        /// <summary>
        /// Returns false and changes nothing for an empty command, a null gesture or a command that
        /// is already registered; an existing binding is kept, not replaced.
        /// </summary>
        public virtual bool AddShortCut(object regForObject, KeyGesture gesture, string sCommand, ShortCutHandler callback)
        {
            if (string.IsNullOrEmpty(sCommand) || gesture == null || m_aShortCuts == null || m_aShortCuts.ContainsKey(sCommand))
                return false;

            ShortCutBinding binding = new ShortCutBinding(regForObject, sCommand, gesture, callback);
            m_aShortCuts.Add(sCommand, binding);
            return true;
        }

        protected void RemoveAllShortCuts()
        {
            if (m_aShortCuts != null)
                m_aShortCuts.Clear();
        }

        public void RemoveShortCut(string sCommand)
        {
            if (m_aShortCuts != null && m_aShortCuts.ContainsKey(sCommand))
                m_aShortCuts.Remove(sCommand);
        }

        public void RemoveShortCuts(IEnumerable<string> aCommands)
        {

            if (m_aShortCuts != null)
            {
                foreach (string sCommand in aCommands)
                {
                    if (m_aShortCuts.ContainsKey(sCommand))
                        m_aShortCuts.Remove(sCommand);
                }
            }
        }

        /// <summary>
        /// A null owner is ignored here. The matching keys are copied into a list first, because
        /// removing from a Dictionary while enumerating it throws.
        /// </summary>
        public void RemoveShortCutsOfObject(object regObject)
        {
            if (m_aShortCuts == null || regObject == null)
                return;

            string sId = ShortCutBinding.CreateObjectId(regObject);
            List<string> aCommandsToRemove = m_aShortCuts.Where(k => k.Value.RegObjectId == sId).Select(k => k.Key).ToList();
            if (aCommandsToRemove == null || aCommandsToRemove.Count < 1)
                return;

            foreach (string sCmd in aCommandsToRemove)
            {
                m_aShortCuts.Remove(sCmd);
            }

        }

        public bool IsRegisteredShortCut(string sCommand)
        {
            return m_aShortCuts != null && m_aShortCuts.ContainsKey(sCommand);
        }

        /// <summary>
        /// True only when the command exists and was registered by an object with the same id, so
        /// the same command registered by another object reports false.
        /// </summary>
        public bool IsRegisteredShortCut(object regObject, string sCommand)
        {
            return m_aShortCuts != null && 
                m_aShortCuts.ContainsKey(sCommand) &&
                m_aShortCuts[sCommand].RegObjectId == ShortCutBinding.CreateObjectId(regObject);
        }

        /// <summary>
        /// Fallback for bindings without a callback. Returning false leaves the event unhandled, so
        /// it goes on to the base handler and the focused control.
        /// </summary>
        protected virtual bool doExecuteShortCut(string sCommand)
        {
            return false;
        }

        /// <summary>
        /// Returns true when the focused, enabled, editable text box would consume the key itself,
        /// so the shortcut yields to typing. A Windows modifier, or exactly Control alone, skips
        /// this check; Ctrl+Shift combinations still go through it.
        /// </summary>
        protected bool isGestureHandledByFocusedElement(KeyEventArgs e)
        {
            // ctrl/win-keys are always handled by the registered shortcuts            
            if ((e.KeyboardDevice.Modifiers & ModifierKeys.Windows) == ModifierKeys.Windows ||                
                e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                return false;

            TextBoxBase tb = Keyboard.FocusedElement as TextBoxBase;
            if (tb != null && tb.IsEnabled && !tb.IsReadOnly)
            {
                if (tb.AcceptsReturn && (e.Key == Key.Return || e.Key == Key.Return))
                return true;                   

                if (tb.AcceptsTab && e.Key == Key.Tab)
                    return true;

                // Any key that Util.GetCharFromWpfKey maps to a non-null character counts as
                // typing into the box.
                char ch = Util.GetCharFromWpfKey(e.Key);
                if (ch != '\0')
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True for the key-down of a modifier key itself while a modifier is held, so pressing
        /// Ctrl alone never starts a gesture match.
        /// </summary>
        protected bool isModifierKeyEventOnly(KeyEventArgs e)
        {
            if (e.KeyboardDevice.Modifiers != ModifierKeys.None &&
                (e.Key == Key.LeftAlt || e.Key == Key.LeftCtrl || e.Key == Key.LeftShift
                || e.Key == Key.RightAlt || e.Key == Key.RightCtrl || e.Key == Key.RightShift))
                return true;

            return false;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // check first if closing is canceled
            if (!e.Cancel)
            {
                // Bindings are dropped only when the close goes ahead; a cancelled close keeps
                // them working.
                RemoveAllShortCuts();
            }

            base.OnClosing(e);
        }


        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Shortcuts fire only while this window is visible and holds keyboard focus within it.
            if (m_aShortCuts != null && IsKeyboardFocusWithin && IsVisible && !isModifierKeyEventOnly(e))
            {
                foreach (var pair in m_aShortCuts)
                {
                    KeyGesture gest = pair.Value.Gesture;
                    if (gest != null && gest.Matches(this, e) && !isGestureHandledByFocusedElement(e))
                    {
                        string sCmd = pair.Key;                        
                        ShortCutHandler callback = pair.Value.Callback;
                        // A binding's own callback takes precedence over doExecuteShortCut.
                        if (callback != null)
                            e.Handled = callback(sCmd);
                        else
                            e.Handled = doExecuteShortCut(sCmd);

                        // Stops at the first handler that returns true; a handler returning false
                        // lets later matching bindings try.
                        if (e.Handled)
                        {
                            break;
                        }
                    }
                }

            }

            // in case no registered shortcuts pops up, the key process works as expeceted(e.g. ctrl+V in textbox)
            if (!e.Handled)
                base.OnPreviewKeyDown(e);
        }
    }

}
