using System;

namespace Workflow
{
    /// <summary>
    /// Étape qui lance une action puis attend un événement : à sa réception, se désabonne,
    /// appelle le gestionnaire (facultatif) puis passe à l'étape suivante.
    /// </summary>
    public class WorkflowEvent<T> : IWorkflow
    {
        private readonly Action m_action;
        private readonly Action<EventHandler<T>> m_subscribe;
        private readonly Action<EventHandler<T>> m_unsubscribe;
        private readonly Action<T> m_handler;
        private readonly EventHandler<T> m_evtHandler;

        public WorkflowEvent(Action action, Action<EventHandler<T>> subscribe, Action<EventHandler<T>> unsubscribe, Action<T> handler)
        {
            m_action = action;
            m_subscribe = subscribe;
            m_unsubscribe = unsubscribe;
            m_handler = handler;
            m_evtHandler = OnEvent;
        }

        public Action Invoked { get; set; }

        public void Invoke()
        {
            m_subscribe(m_evtHandler);
            m_action();
        }

        private void OnEvent(object sender, T e)
        {
            m_unsubscribe(m_evtHandler);
            if (m_handler != null)
                m_handler(e);
            Invoked();
        }
    }
}
