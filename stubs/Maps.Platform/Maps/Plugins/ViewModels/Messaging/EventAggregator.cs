// Stand-in for the plug-in framework's event aggregator: delivers a message to the Handle of every
// subscriber that implements IHandle of the message's type, on the caller's thread.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Maps.Plugins.ViewModels.Messaging
{
    public class EventAggregator : IEventAggregator
    {
        private readonly List<WeakReference> subscribers = new List<WeakReference>();

        public void Subscribe(object subscriber)
        {
            lock (subscribers)
            {
                if (!subscribers.Any(s => s.Target == subscriber))
                {
                    subscribers.Add(new WeakReference(subscriber));
                }
            }
        }

        public void PublishOnCurrentThread(object message)
        {
            List<object> targets;
            lock (subscribers)
            {
                subscribers.RemoveAll(s => !s.IsAlive);
                targets = subscribers.Select(s => s.Target).Where(t => t != null).ToList();
            }
            foreach (object target in targets)
            {
                foreach (Type handler in target.GetType().GetInterfaces())
                {
                    if (handler.IsGenericType && handler.GetGenericTypeDefinition() == typeof(IHandle<>)
                        && handler.GetGenericArguments()[0].IsInstanceOfType(message))
                    {
                        handler.GetMethod("Handle").Invoke(target, new[] { message });
                    }
                }
            }
        }
    }
}
