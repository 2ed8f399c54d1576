/*
 * Modal dialog that collects an optional phone number and description for a session code. Request
 * is set only when the entered values count as details. DialogResult true means start the session,
 * with or without details.
 */
using System.Windows;
using System.Windows.Input;
using ElbeLor.Core;

namespace ElbeLor.Client;

public partial class SupportRequestWindow : Window
{
    private readonly string _code;
    public SupportRequestDetails? Request { get; private set; }

    public SupportRequestWindow(string code)
    {
        _code = code;
        InitializeComponent();
        Loaded += (_, _) => PhoneText.Focus();
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Invalid input throws ArgumentException. Its message is shown without the "
            // (Parameter ...)" suffix that .NET appends.
            var request = new SupportRequestDetails(_code, PhoneText.Text, DescriptionText.Text);
            Request = request.HasDetails ? request : null;
            DialogResult = true;
        }
        catch (ArgumentException exception)
        {
            ErrorText.Text = exception.Message.Split(" (Parameter", StringSplitOptions.None)[0];
        }
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        Request = null;
        DialogResult = true;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Enter cancels the dialog instead of submitting it.
            DialogResult = false;
        }
        base.OnPreviewKeyDown(e);
    }
}
