namespace BravaRex.XtuApplication
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Common;

    /// <summary>
    /// Class ActivationOrdering. Provides implementation of the <see cref="BravaRex.XtuApplication.IActivationOrdering"/> interface.
    /// </summary>
    public class ActivationOrdering : IActivationOrdering
    {
        /// <summary>
        /// Implement this method in a provider-specific library project to define your ordering
        /// strategy and return an order tuning control list.
        /// </summary>
        /// <param name="changeList">Tuning control list that needs to be ordered to be applied safety or efficiently</param>
        /// <returns>Control list ordered by Tuning service</returns>
        public IEnumerable<ProposableTuningControl> OrderActivation(IEnumerable<ProposableTuningControl> changeList)
        {
            int increasingPerformanceControls = changeList
                .Where(v => ControlIdHelper.IsPerformanceControl(v.ControlId) && v.Proposed > v.Active).Count();
            int decreasingPerformanceControls = changeList
                .Where(v => ControlIdHelper.IsPerformanceControl(v.ControlId) && v.Proposed < v.Active).Count();

            IOrderedEnumerable<ProposableTuningControl> sortList = changeList.OrderBy(v => v.ControlId >= 0 ? 0 : 1);
            sortList = SortId(sortList, ControlId.TURBO_VOLTAGE_OVERRIDE, CountIncreasingId(changeList, ControlId.TURBO_VOLTAGE_OVERRIDE), 1);

            if (increasingPerformanceControls > decreasingPerformanceControls)
            {
                sortList = sortList.ThenBy(v =>
                {
                    if (!ControlIdHelper.IsPerformanceControl(v.ControlId)) {
                        return 0;
                    }

                    return 1;
                });
            }
            else
            {
                sortList = sortList.ThenBy(v => ControlIdHelper.IsPerformanceControl(v.ControlId) ? 0 : 1);
            }

            sortList = SortId(sortList, ControlId.BclkFreq, CountIncreasingId(changeList, ControlId.BclkFreq), 0);

            return sortList;
        }

        /// <summary>
        /// Sort given order list
        /// </summary>
        /// <param name="sortList">Order list</param>
        /// <param name="id">Control id to be sorted</param>
        /// <param name="increasing">Controls is increasing</param>
        /// <param name="order">Increasing before performance controls</param>
        /// <returns>Controls order list</returns>
        private IOrderedEnumerable<ProposableTuningControl> SortId(
            IOrderedEnumerable<ProposableTuningControl> sortList,
            uint id,
            int increasing,
            int order)
        {
            int firstValue;
            int secondValue;
            if (order == 1)
            {
                firstValue = 0;
                secondValue = 1;
            }
            else
            {
                firstValue = 1;
                secondValue = 0;
            }

            if (increasing > 0)
            {
                return sortList.ThenBy(v => v.ControlId == id ? firstValue : secondValue);
            }
            else if (increasing < 0)
            {
                return sortList.ThenBy(v => v.ControlId == id ? secondValue : firstValue);
            }

            return sortList;
        }

        /// <summary>
        /// Count specified controls id controls is increasing
        /// </summary>
        /// <param name="changeList">Control list to count</param>
        /// <param name="id">Control id to count</param>
        /// <returns>Controls increasing: 1, decreasing: -1, others: 0</returns>
        private int CountIncreasingId(IEnumerable<ProposableTuningControl> changeList, uint id)
        {
            if (changeList.Where(v => v.ControlId == id && v.Proposed > v.Active).Count() > 0)
            {
                return 1;
            }

            if (changeList.Where(v => v.ControlId == id && v.Proposed < v.Active).Count() > 0)
            {
                return -1;
            }

            return 0;
        }
    }
}
