using System;

namespace Search.Framework
{
    /// <summary>
    /// Cooling schedule of simulated annealing: the temperature falls geometrically by the cooling
    /// factor each step, and the search ends once it is negligible.
    /// </summary>
    public class Scheduler
    {
        private const double MinTemperature = 1e-6;

        protected int m_current;
        protected double m_initial_temperature;
        protected double m_cooling_factor;

        public Scheduler(double initialTemperature, double coolingFactor)
        {
            m_initial_temperature = initialTemperature;
            m_cooling_factor = coolingFactor;
        }

        /// <summary>
        /// Advances one step; false ends the search.
        /// </summary>
        public virtual bool CoolStep()
        {
            ++m_current;
            return Temperature > MinTemperature;
        }

        /// <summary>
        /// Temperature of the current step (the initial temperature at step 1).
        /// </summary>
        public virtual double Temperature
        {
            get { return m_initial_temperature * Math.Pow(m_cooling_factor, m_current - 1); }
        }
    }
}
