// The host's part (stand-in of the POS program): its view manager shows each popup on the console
// and reads the answer from the same input as the commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.UI;

namespace FrontHost
{
    public sealed class ConsoleViewManager : IViewManager
    {
        public TextReader Input { get; set; } = Console.In;

        private string Ask(string title, string message)
        {
            Console.WriteLine("[{0}] {1}", title, message);
            Console.Write("> ");
            var answer = Input.ReadLine()?.Trim();
            Console.WriteLine(answer);
            return answer;
        }

        public bool ShowYesNoPopup(string title, string message, string yesText, string noText)
        {
            var answer = Ask(title, message + " (да/нет)");
            return answer == "да" || answer == "y";
        }

        public T ShowChooserPopup<T>(string title, IEnumerable<T> items, Func<T, string> getName, T selected, ButtonWidth buttonWidth)
        {
            var list = items.ToList();
            var answer = Ask(title, string.Join(", ", list.Select((item, i) => (i + 1) + " - " + getName(item))) + " (пусто - закрыть)");
            return int.TryParse(answer, out var number) && number >= 1 && number <= list.Count ? list[number - 1] : default(T);
        }

        public void ShowClosePopup(string title, string message)
        {
            Console.WriteLine("[{0}] {1}", title, message);
        }

        public void ShowErrorPopup(string message)
        {
            Console.WriteLine("[Ошибка] {0}", message);
        }

        public IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings)
        {
            var answer = Ask(title, hint + " (пусто - отмена)");
            return string.IsNullOrEmpty(answer) ? null : new StringInputDialogResult(answer);
        }
    }
}
