/*
 * Checks that starting the holder initialisation workflow in a project made without a holder shows
 * one refusal message and leaves no workflow running, rather than failing. The nested Answers
 * class takes the place of the registered dialog service for the length of a using block. It
 * records every message it is asked to show and answers Yes. Disposing it registers the earlier
 * service again, and the using block ensures that happens even when an assertion throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.UI.ViewModels;
using Maps.UI.Workflows.Workflows;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace Maps.UI.Tests
{
    /// <summary>Ordinary choices that must not end the program or stop a job.</summary>
    public class CrashTests
    {
        [Fact]
        public void AHolderInitialisationWithoutAHolderIsRefusedWithItsReason()
        {
            // Passes Guid.Empty where HolderTests passes a holder definition's Guid. The fresh
            // GUID in the name keeps each run's project name new.
            Core.Projects.NewProject("No holder " + Guid.NewGuid().ToString("N"), null, Path.Combine(Core.DataFolder, "Projects"), Guid.Empty, true, true);
            var initialization = new HolderInitializationWorkflow(new HolderInitializationViewModel(Core.Application, null), null);
            var workflows = MapsServices.GetService<IWorkflowService>();
            // Answers has to be registered before StartWorkflow, or the refusal message would go
            // to the earlier dialog service.
            using (var answers = new Answers())
            {
                workflows.StartWorkflow(initialization);

                // Exactly one message with this text is expected, so a second message or none
                // fails the test.
                Assert.Equal(new[] { "No holder with fiducials available" }, answers.Messages);
                Assert.Null(workflows.CurrentWorkflow);
            }
        }

        /// <summary>The user, answering Yes to each message, which it keeps.</summary>
        private sealed class Answers : DialogService, IDialogService, IDisposable
        {
            /// <summary>
            /// Field initialisers run before the constructor body, so this captures the service
            /// that was registered before this instance replaces it.
            /// </summary>
            private readonly IDialogService previous = MapsServices.GetService<IDialogService>();

            public Answers() => MapsServices.Current.RegisterService<IDialogService>(this);

            public List<string> Messages { get; } = new List<string>();

            /// <summary>
            /// The new modifier hides the base method instead of overriding it. Because the class
            /// lists IDialogService again, calls made through that interface reach this method, but
            /// calls through a DialogService reference reach the base method.
            /// </summary>
            public new Result ShowMessage(string caption, string message, ButtonPreset buttons, DialogIcon icon)
            {
                Messages.Add(message);
                return Result.Yes;
            }

            public void Dispose() => MapsServices.Current.RegisterService(previous);
        }
    }
}
