/*
 * Lets an element carry a delegate that decides whether user input may reach it. Class handlers
 * registered for every UIElement run that delegate on preview mouse down, mouse up and key down; a
 * false result marks the event handled and raises the bubbling AccessDenied event from that
 * element. Elements without a delegate are not affected.
 */
using System;
using System.Windows;
using System.Windows.Input;
using CoreToolKit.Com.OpcUa;
using static Valrolor.UI.AccessControl;

namespace Valrolor.UI
{
    /// <summary>
    /// Event data for AccessDenied; Item holds whatever the raiser passes, and CheckAccess passes
    /// null.
    /// </summary>
    public class AccessDeniedEventArgs:RoutedEventArgs
    {
        public OpcUaClient.OpcItem Item { get; }
        public AccessDeniedEventArgs(RoutedEvent routedEvent,object source,OpcUaClient.OpcItem item) : base(routedEvent,source)
        {
            Item=item;
        }
    }

    public static class AccessControl
    {
        /// <summary>
        /// Returns true to allow input; CheckAccess calls it with the element as sender and a null
        /// item.
        /// </summary>
        public delegate bool AccessControlDelegate(object sender,OpcUaClient.OpcItem item);

        public static readonly DependencyProperty UserCanAccessProperty=DependencyProperty.RegisterAttached("UserCanAccess",typeof(AccessControlDelegate),typeof(AccessControl),new PropertyMetadata(null));

        public static readonly RoutedEvent AccessDeniedEvent=EventManager.RegisterRoutedEvent("AccessDenied",RoutingStrategy.Bubble,typeof(EventHandler<AccessDeniedEventArgs>),typeof(AccessControl));

        public static void SetUserCanAccess(UIElement element,AccessControlDelegate value)
        {
            if (element==null) throw new ArgumentNullException(nameof(element));
            element.SetValue(UserCanAccessProperty,value);
        }


        public static AccessControlDelegate? GetUserCanAccess(UIElement element)
        {
            if (element==null) throw new ArgumentNullException(nameof(element));
            return (AccessControlDelegate?)element.GetValue(UserCanAccessProperty);
        }

        public static void AddAccessDeniedHandler(UIElement element,EventHandler<AccessDeniedEventArgs> handler)
        {
            if (element==null) throw new ArgumentNullException(nameof(element));
            element.AddHandler(AccessDeniedEvent,handler);
        }

        public static void RemoveAccessDeniedHandler(UIElement element,EventHandler<AccessDeniedEventArgs> handler)
        {
            if (element==null) throw new ArgumentNullException(nameof(element));
            element.RemoveHandler(AccessDeniedEvent,handler);
        }

        /// <summary>
        /// The class handlers apply to every UIElement, but they are registered only once this
        /// static constructor runs, when AccessControl is first used.
        /// </summary>
        static AccessControl()
        {
            // Interceptions des événements de la souris et du clavier
            EventManager.RegisterClassHandler(typeof(UIElement),UIElement.PreviewMouseDownEvent,new MouseButtonEventHandler(OnPreviewMouseDown));
            EventManager.RegisterClassHandler(typeof(UIElement),UIElement.PreviewMouseUpEvent,new MouseButtonEventHandler(OnPreviewMouseUp));
            EventManager.RegisterClassHandler(typeof(UIElement),UIElement.PreviewKeyDownEvent,new KeyEventHandler(OnPreviewKeyDown));
        }

        private static void OnPreviewMouseDown(object sender,MouseButtonEventArgs e)
        {
            if (sender is UIElement element&&!CheckAccess(element))
                e.Handled=true;
        }

        private static void OnPreviewMouseUp(object sender,MouseButtonEventArgs e)
        {
            if (sender is UIElement element&&!CheckAccess(element))
                e.Handled=true;
        }

        private static void OnPreviewKeyDown(object sender,KeyEventArgs e)
        {
            if (sender is UIElement element&&!CheckAccess(element))
                e.Handled=true;
        }

        /// <summary>
        /// Only the delegate set on the element itself is read; because preview events tunnel from
        /// the root, a denying ancestor is checked and marks the event handled before its
        /// descendants see it.
        /// </summary>
        private static bool CheckAccess(UIElement element)
        {
            var del=GetUserCanAccess(element);
            if (del==null)
                return true;
            // A denied check raises AccessDenied on every blocked preview event, so one click can
            // raise it once for mouse down and once for mouse up.
            if (!del(element,null))
            {
                element.RaiseEvent(new AccessDeniedEventArgs(AccessDeniedEvent,element,null));
                return false;
            }
            return true;
        }
    }
}
