using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Threading.Tasks;

namespace Solrivik
{
    public partial class SplashWindow : Window
    {
        public SplashWindow(Action action)
        {
            this.InitializeComponent();
            var forceClose = false;
            this.Loaded += async (s, e) =>
            {
                // Awaited so that an exception from the action is rethrown on the UI thread once
                // the window has closed, and is not lost on the task.
                await Task.Run(new Action(() =>
                {
                    try
                    {
                        action.Invoke();
                    }
                    finally
                    {
                        this.Dispatcher.Invoke(new Action(() => 
                        { 
                            forceClose = true; 
                            this.Close(); 
                        }));
                    }
                }));
            };
            this.Closing += (s, e) =>
            {
                if (!forceClose)
                {
                    e.Cancel = true;
                }
            };
        }
    }
}
