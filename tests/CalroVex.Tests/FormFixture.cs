/*
 * Runs one main window with its own message loop on an STA thread, so tests can drive it through
 * Invoke. Every test class in the Form collection shares this one window.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using CalroVex;
using Xunit;

namespace CalroVex.Tests {
	/// <summary>One main window on its own UI thread, started with the stand-in node program.</summary>
	public class FormFixture : IDisposable {
		public static readonly string NodeProgram = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NetChange.exe");
		public Form1 Form;

		public FormFixture() {
			var shown = new ManualResetEvent(false);
			var ui = new Thread(() => {
				Form = new Form1(new[] { NodeProgram });
				Form.Shown += (o, e) => shown.Set();
				Application.Run(Form);
			});
			ui.SetApartmentState(ApartmentState.STA);
			ui.IsBackground = true;
			ui.Start();
			// Waiting for Shown ensures Form is assigned and its handle exists before any Invoke
			// is made.
			shown.WaitOne();
		}

		public T OnUi<T>(Func<T> action) {
			return (T)Form.Invoke(action);
		}

		public void Dispose() {
			Form.Invoke(new Action(Form.Close));
		}
	}

	[CollectionDefinition("Form")]
	public class FormCollection : ICollectionFixture<FormFixture> { }
}
