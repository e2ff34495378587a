using System;

namespace BriveRio
{
    /// <summary>
    /// Attribution d'un produit Alsanor à l'assembly du module.
    /// productId doit être ASCII [A-Za-z0-9-_].
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
    public sealed class AlsanorProductAttribute : Attribute
    {
        public string ProductId { get; }
        /// <summary>
        /// A null id becomes "", which IsSafeProductId rejects.
        /// </summary>
        public AlsanorProductAttribute(string productId) => ProductId = productId ?? "";
    }
}
