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
    public class SplashWindow : Window, System.Windows.Markup.IComponentConnector
    {
        private bool _contentLoaded;

        public SplashWindow(Action action)
        {
            this.InitializeComponent();
            var forceClose = false;
            this.Loaded += (s, e) =>
            {
                Task.Run(new Action(() =>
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

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.8.0")]
		public void InitializeComponent() {
			if (this._contentLoaded) {
				return;
			}

			this._contentLoaded = true;

			System.Uri resourceLocater = new System.Uri("/Solrivik;V2.0.0;component/splashwindow.xaml", System.UriKind.Relative);
			
			#line 1 "..\..\..\UI\SplashWindow.xaml"
			System.Windows.Application.LoadComponent(this, resourceLocater);
			
			#line default
			#line hidden
		}
		
		[System.Diagnostics.DebuggerNonUserCode()]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.8.0")]
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
			this._contentLoaded = true;
		}
    }
}
