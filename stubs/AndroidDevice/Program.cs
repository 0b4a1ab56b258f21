// Start example: plays the device's part. It starts the app's MainLauncher activity as Android
// does, shows on the console each page the app puts on screen and each alert, action sheet and
// prompt it raises, and takes the user's answers from standard input, one line each. It ends at
// the end of input.
using System;
using System.Collections.Concurrent;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

var questions = new BlockingCollection<(string Text, Action<string> Answer)>();
var screen = new object();

MessagingCenter.Subscribe<Page, AlertArguments>(screen, Page.AlertSignalName, (page, alert) =>
    questions.Add(($"Alert: {alert.Title}: {alert.Message} [{string.Join(" | ", new[] { alert.Accept, alert.Cancel }.Where(b => b != null))}]",
        line => alert.SetResult(line == alert.Accept))));
MessagingCenter.Subscribe<Page, ActionSheetArguments>(screen, Page.ActionSheetSignalName, (page, sheet) =>
    questions.Add(($"Action sheet: {sheet.Title} [{string.Join(" | ", sheet.Buttons)} | {sheet.Cancel}]", sheet.SetResult)));
MessagingCenter.Subscribe<Page, PromptArguments>(screen, Page.PromptSignalName, (page, prompt) =>
    questions.Add(($"Prompt: {prompt.Title}: {prompt.Message} [{prompt.Accept} | {prompt.Cancel}]",
        line => prompt.SetResult(line == prompt.Cancel ? null : line))));

Android.App.Instrumentation.StartMainActivity(typeof(TorneLio.Droid.MainActivity).Assembly);
var navigation = (NavigationPage)Application.Current.MainPage;
Console.WriteLine("Page: " + navigation.CurrentPage.GetType().Name);
Application.Current.PageAppearing += (sender, page) => Console.WriteLine("Page: " + page.GetType().Name);

while (true)
{
    var question = questions.Take();
    Console.WriteLine(question.Text);
    var line = Console.ReadLine();
    if (line == null)
        break;
    question.Answer(line);
}
