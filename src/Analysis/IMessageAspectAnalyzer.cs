/*
 * A pluggable step that returns metadata pairs for a message, and IsTransient decides whether they
 * are stored on the message or applied only to a copy.
 */
using System.Collections.Generic;
using Zennotec.Projects.Lumberjack2.Client.Model;

namespace Zennotec.Projects.Lumberjack2.Client.Analysis
{
    public interface IMessageAspectAnalyzer
    {
        bool IsTransient { get; }

        IDictionary<string, string> Analyze(Message message);
    }
}
