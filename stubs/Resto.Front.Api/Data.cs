// Stand-in for the front's plug-in API (the POS front is a host program that can't be had here):
// the assortment types that the plug-in reads.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;

namespace Resto.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct : IEntity
    {
        string Name { get; }
        IReadOnlyList<IProductTag> ProductTags { get; }
    }

    public interface IProductTag
    {
        IProductTagGroup Group { get; }
        string Value { get; }
    }

    public interface IProductTagGroup
    {
        string Name { get; }
    }

    public interface IProductSize : IEntity
    {
    }

    /// <summary>
    /// A stop list entry's key: equal when the product id and the size are, so that it finds the
    /// same entry in another snapshot of the stop list. A dish without a size has no GuidSize.
    /// </summary>
    public sealed class ProductAndSize
    {
        public ProductAndSize(IProduct product, Guid? guidSize)
        {
            Product = product;
            GuidSize = guidSize;
        }

        public IProduct Product { get; }
        public Guid? GuidSize { get; }

        public override bool Equals(object obj) =>
            obj is ProductAndSize other && other.Product.Id == Product.Id && other.GuidSize == GuidSize;

        public override int GetHashCode() => Product.Id.GetHashCode() ^ GuidSize.GetHashCode();
    }
}
