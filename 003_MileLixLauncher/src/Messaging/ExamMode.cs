namespace MileLix.Launcher.Messaging
{
    /// <summary>
    /// The launcher's session mode, stored as an int in the session: 0 is the timed exam
    /// ("Testing"), 1 is Training, which may be paused.
    /// </summary>
    public enum ExamMode
    {
        Exam = 0,
        Training = 1
    }
}
