using System;
using System.Collections.Generic;

namespace Search.Framework
{
    /// <summary>
    /// A search node; Severity is the quality the step costs compare (lower is better).
    /// </summary>
    public interface IState : ICloneable, IComparable
    {
        double Severity { get; }
    }

    /// <summary>
    /// A move from one state to the next.
    /// </summary>
    public interface IAction<T>
    {
        T Execute(T from);
    }

    public enum GoalTestResult
    {
        None,
        /// <summary>
        /// The state is an acceptable end state of the whole search.
        /// </summary>
        Global
    }

    public interface IGoalTest<T>
    {
        GoalTestResult IsGoalState(T state);
    }

    /// <summary>
    /// Estimated value of a state.
    /// </summary>
    public interface IHeuristic<T>
    {
        double Compute(T state);
    }

    /// <summary>
    /// Cost of taking action from one state to the other; positive means worse.
    /// </summary>
    public interface IStepCost<T>
    {
        double Compute(T from, T to, IAction<T> action);
    }

    /// <summary>
    /// Lets the caller end a search early.
    /// </summary>
    public interface ISearchStopper
    {
        bool IsDone();
    }

    public interface ISuccessorsIterator<T> : IEnumerator<Successor<T>>
    {
    }

    public interface ISuccessorsIteratorFactory<T>
    {
        ISuccessorsIterator<T> Create(T state);
    }
}
