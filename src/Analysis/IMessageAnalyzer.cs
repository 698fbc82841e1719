/*
 * Analyze enriches a message in place, while AnalyzeTransient returns an enriched copy.
 */
namespace Zennotec.Projects.Lumberjack2.Client.Analysis
{
    interface IMessageAnalyzer
    {
        void Analyze(Model.Message message);

        Model.Message AnalyzeTransient(Model.Message message);
    }
}
