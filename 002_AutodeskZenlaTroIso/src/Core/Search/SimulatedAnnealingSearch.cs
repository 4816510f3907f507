using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Search.Framework
{
    /// <summary>
    /// Counts of the last search run.
    /// </summary>
    public class Instrumentation
    {
        /// <summary>
        /// Number of successor states looked at.
        /// </summary>
        public int Visited { get; internal set; }

        public TimeSpan ElapsedTime { get; internal set; }
    }

    /// <summary>
    /// Simulated annealing: each step takes one successor of the current state and accepts it by the
    /// Metropolis rule against the scheduler's temperature. A rejected undoable action is taken
    /// back. The search ends when the scheduler stops cooling or the stopper is done; the goal test
    /// does not end it.
    /// </summary>
    public class SimulatedAnnealingSearch<T>
    {
        private readonly Random _random;

        public SimulatedAnnealingSearch(Scheduler scheduler, Random random)
        {
            Scheduler = scheduler;
            _random = random;
            Instrumentation = new Instrumentation();
        }

        public Scheduler Scheduler { get; }

        public Instrumentation Instrumentation { get; }

        public event EventHandler<SearchEventArgs<T>> OnAccept;

        public event EventHandler<SearchEventArgs<T>> OnReject;

        /// <summary>
        /// Runs the search and returns the accepted actions in order; the last one leads to the
        /// final state. When no action is accepted it returns one null action, which leads to no
        /// state.
        /// </summary>
        public IEnumerable<IAction<T>> Execute(Problem<T> problem, ISearchStopper stopper)
        {
            List<IAction<T>> accepted = new List<IAction<T>>();
            Stopwatch watch = Stopwatch.StartNew();
            Instrumentation.Visited = 0;
            Instrumentation.ElapsedTime = TimeSpan.Zero;

            T current = problem.InitialState;
            while (!(stopper != null && stopper.IsDone()) && Scheduler.CoolStep())
            {
                Successor<T> next;
                using (ISuccessorsIterator<T> successors = problem.Successors.Create(current))
                {
                    if (!successors.MoveNext()) break;
                    next = successors.Current;
                }
                Instrumentation.Visited++;

                double cost = problem.StepCost.Compute(current, next.State, next.Action);
                if (cost <= 0 || _random.NextDouble() < Math.Exp(-cost / Scheduler.Temperature))
                {
                    current = next.State;
                    accepted.Add(next.Action);
                    OnAccept?.Invoke(this, new SearchEventArgs<T>(next.State));
                }
                else
                {
                    // Actions change shared state in place, so a rejected one is taken back before
                    // the next step starts from the current state.
                    (next.Action as UndoableAction<T>)?.Undo();
                    OnReject?.Invoke(this, new SearchEventArgs<T>(next.State));
                }
            }

            Instrumentation.ElapsedTime = watch.Elapsed;
            if (accepted.Count == 0) accepted.Add(null);
            return accepted;
        }
    }
}
