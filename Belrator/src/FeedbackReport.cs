/// <summary>
/// Holds feedback text, a contact email and a log; its string form is the text alone.
/// </summary>
public sealed class FeedbackReport
{
    public string Text { get; set; }
    public string Email { get; set; }
    public string Log { get; set; }
    public override string ToString() => this.Text;
}
