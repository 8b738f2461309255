// Stand-in for the host application (Maps / Perseus): the dialog service (message boxes shown to the user).
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    /// <summary>Records each message shown and answers with the next queued answer (Yes when none is queued).</summary>
    public class DialogService : IDialogService
    {
        private readonly object sync = new object();
        private readonly Queue<MessageDialog.Result> answers = new Queue<MessageDialog.Result>();
        private readonly List<(string Title, string Message)> messages = new List<(string Title, string Message)>();
        private readonly List<string> records = new List<string>();

        public event Action<string> Recorded;

        /// <summary>(title, message) of every message shown.</summary>
        public IReadOnlyList<(string Title, string Message)> Messages
        {
            get { lock (sync) { return messages.ToArray(); } }
        }

        public IReadOnlyList<string> Records
        {
            get { lock (sync) { return records.ToArray(); } }
        }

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
            string record;
            lock (sync)
            {
                answer = answers.Count > 0 ? answers.Dequeue() : MessageDialog.Result.Yes;
                messages.Add((title, message));
                record = $"Dialog [{icon}, {buttons}] '{title}': {message} -> {answer}";
                records.Add(record);
            }

            Recorded?.Invoke(record);
            return answer;
        }
    }
}
