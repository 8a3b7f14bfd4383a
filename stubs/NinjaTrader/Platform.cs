// Stand-in of the platform's host side: its folders (NinjaTrader.Core.Globals), the add-on base class that the platform
// creates and moves through its states (NinjaTrader.NinjaScript.AddOnBase), and the window types that add-ons extend
// (NinjaTrader.Gui). Only the members that the add-on and the example host call.
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace NinjaTrader.Core
{
    public static class Globals
    {
        /// <summary>The user's data folder; the host and the tests may point it elsewhere.</summary>
        public static string UserDataDir { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "NinjaTrader 8");
        public static readonly DateTime MaxDate = new DateTime(2099, 12, 1);
    }
}

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults, Configure, Active, Terminated }

    /// <summary>Base of every add-on. The platform creates each subclass, then moves it through its states with SetState.</summary>
    public abstract class AddOnBase
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public State State { get; private set; }

        public void SetState(State state)
        {
            State = state;
            OnStateChange();
        }

        protected virtual void OnStateChange() { }
        protected virtual void OnWindowCreated(Window window) { }
        protected virtual void OnWindowDestroyed(Window window) { }
    }
}

namespace NinjaTrader.Gui.Tools
{
    public class NTWindow : Window
    {
        public string Caption { get => Title; set => Title = value; }
    }

    public class NTMenuItem : MenuItem { }
}

namespace NinjaTrader.Gui
{
    /// <summary>The platform's main window; its New menu is named "ControlCenterMenuItemNew".</summary>
    public class ControlCenter : Tools.NTWindow
    {
        public DependencyObject FindFirst(string name) => LogicalTreeHelper.FindLogicalNode(this, name);
    }
}
