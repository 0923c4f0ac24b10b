using System;
using System.Collections.Generic;

namespace Workflow
{
    /// <summary>
    /// Enchaîne les étapes d'un workflow : chaque étape lance la suivante quand elle a fini.
    /// </summary>
    public static class WorkflowController
    {
        public static void Begin(IEnumerable<IWorkflow> workflow)
        {
            IEnumerator<IWorkflow> etapes = workflow.GetEnumerator();
            Action suivante = null;
            suivante = () =>
            {
                if (etapes.MoveNext())
                {
                    etapes.Current.Invoked = suivante;
                    etapes.Current.Invoke();
                }
            };
            suivante();
        }
    }
}
