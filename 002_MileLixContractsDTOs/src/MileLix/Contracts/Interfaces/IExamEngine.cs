using MileLix.Contracts.DTOs;
using MileLix.Contracts.Enums;

namespace MileLix.Contracts.Interfaces
{
    /// <summary>Loads exams and projects, runs a session, grades projects and scores the exam.</summary>
    public interface IExamEngine
    {
        ExamDefinition LoadExam(string contentPackPath, string examId);
        ProjectDefinition LoadProject(string contentPackPath, string projectId);
        ExamSession StartExam(ExamDefinition exam, ExamMode mode);
        ProjectResult GradeProject(IExcelBridge excel, ProjectDefinition project);
        ExamResult FinishExam(ExamSession session);
        void SaveSession(ExamSession session);
        ExamSession ResumeSession(string sessionId);
    }
}
