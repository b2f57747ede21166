namespace Resto.Front.Api.RalvoRio
{
  public static class OperationDriver
  {
    /// <summary>
    /// Returns an empty array when the order has no live product or compound items.
    /// </summary>
    public static ChequeItem[] GetCheque(
      Resto.Front.Api.Data.Orders.IOrder order)
    {
      Resto.Front.Api.PluginContext.Log.Info(Newtonsoft.Json.JsonConvert.SerializeObject((object) order.Items));
      System.Collections.Generic.List<Resto.Front.Api.RalvoRio.ChequeItem> items = new System.Collections.Generic.List<Resto.Front.Api.RalvoRio.ChequeItem>();
      // Positions run across the whole cheque in output order, plain dishes and their add-ons
      // first, then split dishes, so each line gets a distinct consecutive index from zero.
      int i = 0;
      // Only non-deleted plain product items are taken here; compound items are handled in the
      // second pass, and other root item kinds are never emitted.
      foreach (Resto.Front.Api.Data.Orders.IOrderProductItem p in System.Linq.Enumerable.Where<Resto.Front.Api.Data.Orders.IOrderProductItem>(System.Linq.Enumerable.Select<Resto.Front.Api.Data.Orders.IOrderRootItem, Resto.Front.Api.Data.Orders.IOrderProductItem>(System.Linq.Enumerable.Where<Resto.Front.Api.Data.Orders.IOrderRootItem>((System.Collections.Generic.IEnumerable<Resto.Front.Api.Data.Orders.IOrderRootItem>) order.Items, (System.Func<Resto.Front.Api.Data.Orders.IOrderRootItem, bool>) (a => a is Resto.Front.Api.Data.Orders.IOrderProductItem)), (System.Func<Resto.Front.Api.Data.Orders.IOrderRootItem, Resto.Front.Api.Data.Orders.IOrderProductItem>) (a => a as Resto.Front.Api.Data.Orders.IOrderProductItem)), (System.Func<Resto.Front.Api.Data.Orders.IOrderProductItem, bool>) (orderItemProduct => !((Resto.Front.Api.Data.Orders.IOrderRootItem) orderItemProduct).Deleted)))
      {
        // Discount is the list total minus the charged sum, e.g. price 200 times amount 3 with
        // ResultSum 540 gives amount 600 and discount 60. A surcharge makes it negative.
        Resto.Front.Api.RalvoRio.ChequeItem item = new Resto.Front.Api.RalvoRio.ChequeItem() { amount = p.Price * ((Resto.Front.Api.Data.Orders.IOrderCookingItem) p).Amount, product = p.Product.Name, position = i++, quantity = ((Resto.Front.Api.Data.Orders.IOrderCookingItem) p).Amount, groups = GetGroups(p), discount = p.Price * ((Resto.Front.Api.Data.Orders.IOrderCookingItem) p).Amount - p.ResultSum, tags = GetTags(p) };
        items.Add(item);
        // Only add-ons with a positive price become lines; free add-ons are dropped. A 50 add-on
        // with amount 2 and ResultSum 80 gives amount 100 and discount 20.
        foreach (Resto.Front.Api.Data.Orders.IOrderModifierItem modifier in System.Linq.Enumerable.Where<Resto.Front.Api.Data.Orders.IOrderModifierItem>((System.Collections.Generic.IEnumerable<Resto.Front.Api.Data.Orders.IOrderModifierItem>) p.AssignedModifiers, (System.Func<Resto.Front.Api.Data.Orders.IOrderModifierItem, bool>) (a => a.Price > System.Decimal.Zero)))
        {
          // Modifier lines reuse the parent dish's groups and tags, since both are computed from p
          // rather than from the modifier.
          Resto.Front.Api.RalvoRio.ChequeItem modifierItem = new Resto.Front.Api.RalvoRio.ChequeItem() { amount = modifier.Price * modifier.Amount, product = modifier.Product.Name, position = i++, quantity = modifier.Amount, groups = GetGroups(p), discount = modifier.Price * modifier.Amount - modifier.ResultSum, tags = GetTags(p) };
          items.Add(modifierItem);
        }
      }
      // Split dishes come after all plain dishes, so a compound item's lines never interleave with
      // product lines even if it sits earlier in the order.
      foreach (Resto.Front.Api.Data.Orders.IOrderCompoundItem compound in System.Linq.Enumerable.Where<Resto.Front.Api.Data.Orders.IOrderCompoundItem>(System.Linq.Enumerable.Select<Resto.Front.Api.Data.Orders.IOrderRootItem, Resto.Front.Api.Data.Orders.IOrderCompoundItem>(System.Linq.Enumerable.Where<Resto.Front.Api.Data.Orders.IOrderRootItem>((System.Collections.Generic.IEnumerable<Resto.Front.Api.Data.Orders.IOrderRootItem>) order.Items, (System.Func<Resto.Front.Api.Data.Orders.IOrderRootItem, bool>) (a => a is Resto.Front.Api.Data.Orders.IOrderCompoundItem)), (System.Func<Resto.Front.Api.Data.Orders.IOrderRootItem, Resto.Front.Api.Data.Orders.IOrderCompoundItem>) (a => a as Resto.Front.Api.Data.Orders.IOrderCompoundItem)), (System.Func<Resto.Front.Api.Data.Orders.IOrderCompoundItem, bool>) (orderItemProduct => !((Resto.Front.Api.Data.Orders.IOrderRootItem) orderItemProduct).Deleted)))
      {
        // Either half may be missing; each is emitted only when present, followed by its own paid
        // modifiers.
        Resto.Front.Api.Data.Orders.IOrderCompoundItemComponent component = compound.PrimaryComponent;
        if (component != null)
        {
          // Each half is priced at its component price times the whole compound amount, and its
          // discount is measured against component.Cost rather than a ResultSum. Split-dish lines
          // carry no groups or tags.
          Resto.Front.Api.RalvoRio.ChequeItem componentItem = new Resto.Front.Api.RalvoRio.ChequeItem() { amount = component.Price * ((Resto.Front.Api.Data.Orders.IOrderCookingItem) compound).Amount, product = component.Product.Name, position = i++, quantity = ((Resto.Front.Api.Data.Orders.IOrderCookingItem) compound).Amount, groups = new System.Collections.Generic.List<string>(), discount = component.Price * ((Resto.Front.Api.Data.Orders.IOrderCookingItem) compound).Amount - component.Cost, tags = new string[0] };
          items.Add(componentItem);
          foreach (Resto.Front.Api.Data.Orders.IOrderModifierItem modifier in System.Linq.Enumerable.Where<Resto.Front.Api.Data.Orders.IOrderModifierItem>((System.Collections.Generic.IEnumerable<Resto.Front.Api.Data.Orders.IOrderModifierItem>) component.Modifiers, (System.Func<Resto.Front.Api.Data.Orders.IOrderModifierItem, bool>) (a => a.Price > System.Decimal.Zero)))
          {
            Resto.Front.Api.RalvoRio.ChequeItem modifierItem = new Resto.Front.Api.RalvoRio.ChequeItem() { amount = modifier.Price * modifier.Amount, product = modifier.Product.Name, position = i++, quantity = modifier.Amount, groups = new System.Collections.Generic.List<string>(), discount = modifier.Price * modifier.Amount - modifier.ResultSum, tags = new string[0] };
            items.Add(modifierItem);
          }
        }
        component = compound.SecondaryComponent;
        if (component != null)
        {
          Resto.Front.Api.RalvoRio.ChequeItem componentItem = new Resto.Front.Api.RalvoRio.ChequeItem() { amount = component.Price * ((Resto.Front.Api.Data.Orders.IOrderCookingItem) compound).Amount, product = component.Product.Name, position = i++, quantity = ((Resto.Front.Api.Data.Orders.IOrderCookingItem) compound).Amount, groups = new System.Collections.Generic.List<string>(), discount = component.Price * ((Resto.Front.Api.Data.Orders.IOrderCookingItem) compound).Amount - component.Cost, tags = new string[0] };
          items.Add(componentItem);
          foreach (Resto.Front.Api.Data.Orders.IOrderModifierItem modifier in System.Linq.Enumerable.Where<Resto.Front.Api.Data.Orders.IOrderModifierItem>((System.Collections.Generic.IEnumerable<Resto.Front.Api.Data.Orders.IOrderModifierItem>) component.Modifiers, (System.Func<Resto.Front.Api.Data.Orders.IOrderModifierItem, bool>) (a => a.Price > System.Decimal.Zero)))
          {
            Resto.Front.Api.RalvoRio.ChequeItem modifierItem = new Resto.Front.Api.RalvoRio.ChequeItem() { amount = modifier.Price * modifier.Amount, product = modifier.Product.Name, position = i++, quantity = modifier.Amount, groups = new System.Collections.Generic.List<string>(), discount = modifier.Price * modifier.Amount - modifier.ResultSum, tags = new string[0] };
            items.Add(modifierItem);
          }
        }
        // Shared add-ons follow both halves and are listed once per compound item, not per half.
        foreach (Resto.Front.Api.Data.Orders.IOrderModifierItem modifier in System.Linq.Enumerable.Where<Resto.Front.Api.Data.Orders.IOrderModifierItem>((System.Collections.Generic.IEnumerable<Resto.Front.Api.Data.Orders.IOrderModifierItem>) compound.CommonModifiers, (System.Func<Resto.Front.Api.Data.Orders.IOrderModifierItem, bool>) (a => a.Price > System.Decimal.Zero)))
        {
          Resto.Front.Api.RalvoRio.ChequeItem modifierItem = new Resto.Front.Api.RalvoRio.ChequeItem() { amount = modifier.Price * modifier.Amount, product = modifier.Product.Name, position = i++, quantity = modifier.Amount, groups = new System.Collections.Generic.List<string>(), discount = modifier.Price * modifier.Amount - modifier.ResultSum, tags = new string[0] };
          items.Add(modifierItem);
        }
      }
      return items.ToArray();
    }

    private static string[] GetTags(
      Resto.Front.Api.Data.Orders.IOrderProductItem p)
    {
      // A product with no category yields an empty tag array rather than null.
      return p.Product.Category == null ? new string[0] : new string[1]
      {
        p.Product.Category.Name
      };
    }

    private static System.Collections.Generic.List<string> GetGroups(
      Resto.Front.Api.Data.Orders.IOrderProductItem p)
    {
      System.Collections.Generic.List<string> groups = new System.Collections.Generic.List<string>();
      // A product with no parent group yields an empty list, which is why the loop below runs only
      // after a non-null first parent.
      Resto.Front.Api.Data.Assortment.IProductGroup group = Resto.Front.Api.PluginContext.Operations.TryGetParentByProduct(p.Product);
      if (group == null)
        return groups;
      do
      {
        groups.Add(group.Name);
        group = Resto.Front.Api.PluginContext.Operations.TryGetParentByProductGroup(group);
      }
      while (group != null);
      // The walk collects groups from the nearest parent outward; reversing yields the path from
      // the top group down to the product's own group, e.g. "Menu", "Pizza", "Hot".
      groups.Reverse();
      return groups;
    }
  }
}
