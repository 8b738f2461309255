// Stand-in for the host application (Maps / Perseus): the dialog service (message boxes shown to the user).
using System;
using System.Collections.Generic;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    /// <summary>Records each message shown and answers with the next queued answer (Yes when none is queued).</summary>
    public class DialogService : Recorder, IDialogService
    {
        private readonly object sync = new object();
        private readonly Queue<MessageDialog.Result> answers = new Queue<MessageDialog.Result>();
        /// <summary>The answer the user gives to the next message.</summary>
        public void EnqueueAnswer(MessageDialog.Result answer)
        {
            lock (sync)
            {
                answers.Enqueue(answer);
            }
        }

        public MessageDialog.Result ShowMessage(string title, string message, MessageDialog.ButtonPreset buttons, MessageDialog.DialogIcon icon)
        {
            MessageDialog.Result answer;
            lock (sync)
            {
                answer = answers.Count > 0 ? answers.Dequeue() : MessageDialog.Result.Yes;
            }

            Record($"Dialog [{icon}, {buttons}] '{title}': {message} -> {answer}");
            return answer;
        }
    }
}
