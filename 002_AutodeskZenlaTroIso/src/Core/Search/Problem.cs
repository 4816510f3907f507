namespace Search.Framework
{
    /// <summary>
    /// What a search works on: where it starts, how successors are made, what a step costs and
    /// which states are goals.
    /// </summary>
    public class Problem<T>
    {
        public Problem(T initialState, ISuccessorsIteratorFactory<T> successors, IStepCost<T> stepCost, IGoalTest<T> goalTest)
        {
            InitialState = initialState;
            Successors = successors;
            StepCost = stepCost;
            GoalTest = goalTest;
        }

        public T InitialState { get; }

        public ISuccessorsIteratorFactory<T> Successors { get; }

        public IStepCost<T> StepCost { get; }

        public IGoalTest<T> GoalTest { get; }
    }
}
