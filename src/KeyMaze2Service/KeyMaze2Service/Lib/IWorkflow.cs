/*
 * Contract for a runnable step with a settable Invoked Action delegate.
 */
using System;

namespace Workflow
{
    public interface IWorkflow
    {
        void Invoke();
        Action Invoked { get; set; }
    }
}
