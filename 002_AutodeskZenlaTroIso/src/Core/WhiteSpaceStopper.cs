using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Data;
using Search.Framework;
using System;
namespace Autodesk.ZenlaTro.Iso.Core
{
    /// <summary>
    /// A SearchStopper that ends the search once a given number of rejections
    /// has occurred at negligible temperature while no forbidden issues remain.
    /// The counter is reset whenever an accepted state changes the severity.
    /// </summary>
    public class WhiteSpaceStopper : ISearchStopper
    {
        public WhiteSpaceStopper(SimulatedAnnealingSearch<WhiteSpaceState> search, bool is_enabled, int threshold)
        {
            // The counter and last severity are static, so they are shared across all stopper
            // instances and searches.
            s_reject_counter = 0;
            m_is_enabled = is_enabled;
            m_threshold = threshold;

            search.OnAccept += OnAccept;
            search.OnReject += OnReject;
        }

        public bool IsDone()
        {
            // True once at least threshold rejections have been counted; a threshold of zero or
            // less stops immediately when enabled.
            if (m_is_enabled && s_reject_counter > (m_threshold - 1))
            {
                return true;
            }
            return false;
        }

        private void OnAccept(object sender, SearchEventArgs<WhiteSpaceState> e)
        {
            // Accepting a state of equal severity does not reset the counter, so moves that change
            // nothing still lead to stopping.
            if (e.State.Severity != s_last_severity)
            {
                s_reject_counter = 0;
            }
            s_last_severity = e.State.Severity;
        }

        private void OnReject(object sender, SearchEventArgs<WhiteSpaceState> e)
        {
            SimulatedAnnealingSearch<WhiteSpaceState> search = (SimulatedAnnealingSearch<WhiteSpaceState>)sender;
            // Rejections count only near zero temperature with no forbidden issues left.
            if (search.Scheduler.Temperature < 0.0001 && e.State.ForbiddenIssueCount == 0)
            {
                s_reject_counter++;
            }
        }

        private static double s_last_severity = double.MaxValue;
        private static int s_reject_counter = 0;
        private int m_threshold;
        private bool m_is_enabled;
    }

    /// <summary>
    /// A scheduler that is can be used with our search if we want to stop at a
    /// given number of steps. Also sets the temperature to some negligible value
    /// such that weird annotation changes will be rejected by the MetropolisAcceptor.
    /// </summary>
    class WhiteSpaceScheduler : Scheduler
    {
        public WhiteSpaceScheduler(int max_steps, int initial_temperature, double cooling_factor)
            : base(initial_temperature, cooling_factor)
        {
            m_max_steps = max_steps;
        }

        /// <summary>
        /// Allows max_steps cooling steps in total, then signals the search to end.
        /// </summary>
        public override bool CoolStep()
        {
            if (m_current < m_max_steps)
            {
                ++m_current;
                return true;
            }
            return false;
        }

        public override double Temperature
        {
            get
            {
                // Decays exponentially from the initial temperature; for example with initial 10
                // and factor 0.1, step 11 gives 10·e^-1 ≈ 3.68.
                return m_initial_temperature * Math.Exp(-m_cooling_factor * (m_current - 1));
            }
        }

        private int m_max_steps;
    }
}
