/*
 * Subscription states. Active is set to 0 and so is the default value, and the rest follow as 1, 2
 * and 3 in declared order.
 */
namespace LicenseManager3.Models
{
    public enum SubscriptionStatus
    {
        /// <summary>
        /// Подписка действующая
        /// </summary>
        Active=0,
        /// <summary>
        /// Пробный период
        /// </summary>
        Trial,
        /// <summary>
        /// Подписка скоро истечет
        /// </summary>
        ExpiringSoon,
        /// <summary>
        /// Подписка неактивная или истекла
        /// </summary>
        Expired
    }
}
