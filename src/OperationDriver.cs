/*
 * Converts an order into a flat array of cheque lines for a receipt. GetCheque logs the order's
 * items as JSON. It then walks the non-deleted product items, followed by the non-deleted compound
 * items, and adds one line for each product, each component and each modifier with a positive
 * price. A single running counter numbers the positions across all lines. Product lines and their
 * modifiers get category tags from GetTags and a root-first group path from GetGroups. Compound
 * lines get empty groups and tags.
 */
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.RalvoRio
{
  public static class OperationDriver
  {
    public static ChequeItem[] GetCheque(
      IOrder order)
    {
      PluginContext.Log.Info(Newtonsoft.Json.JsonConvert.SerializeObject(order.Items));
      List<ChequeItem> items = new List<ChequeItem>();
      int i = 0;
      // Product items are handled first, so every compound line is positioned after all product
      // lines, whatever their order in order.Items.
      foreach (IOrderProductItem p in order.Items.Where(a => a is IOrderProductItem).Select(a => a as IOrderProductItem).Where(orderItemProduct => !orderItemProduct.Deleted))
      {
        // amount is the price before discount times quantity, and discount is that minus
        // ResultSum. For example, price 150, amount 2 and ResultSum 270 give amount 300 and
        // discount 30.
        ChequeItem item = new ChequeItem() { amount = p.Price * p.Amount, product = p.Product.Name, position = i++, quantity = p.Amount, groups = GetGroups(p), discount = p.Price * p.Amount - p.ResultSum, tags = GetTags(p) };
        items.Add(item);
        // Free modifiers are skipped. Priced ones reuse the parent product's groups and tags.
        foreach (IOrderModifierItem modifier in p.AssignedModifiers.Where(a => a.Price > decimal.Zero))
        {
          ChequeItem modifierItem = new ChequeItem() { amount = modifier.Price * modifier.Amount, product = modifier.Product.Name, position = i++, quantity = modifier.Amount, groups = GetGroups(p), discount = modifier.Price * modifier.Amount - modifier.ResultSum, tags = GetTags(p) };
          items.Add(modifierItem);
        }
      }
      foreach (IOrderCompoundItem compound in order.Items.Where(a => a is IOrderCompoundItem).Select(a => a as IOrderCompoundItem).Where(orderItemProduct => !orderItemProduct.Deleted))
      {
        IOrderCompoundItemComponent component = compound.PrimaryComponent;
        if (component != null)
        {
          // Quantity comes from the compound's Amount, and discount is measured against the
          // component's Cost rather than a ResultSum.
          ChequeItem componentItem = new ChequeItem() { amount = component.Price * compound.Amount, product = component.Product.Name, position = i++, quantity = compound.Amount, groups = new List<string>(), discount = component.Price * compound.Amount - component.Cost, tags = new string[0] };
          items.Add(componentItem);
          foreach (IOrderModifierItem modifier in component.Modifiers.Where(a => a.Price > decimal.Zero))
          {
            ChequeItem modifierItem = new ChequeItem() { amount = modifier.Price * modifier.Amount, product = modifier.Product.Name, position = i++, quantity = modifier.Amount, groups = new List<string>(), discount = modifier.Price * modifier.Amount - modifier.ResultSum, tags = new string[0] };
            items.Add(modifierItem);
          }
        }
        component = compound.SecondaryComponent;
        if (component != null)
        {
          ChequeItem componentItem = new ChequeItem() { amount = component.Price * compound.Amount, product = component.Product.Name, position = i++, quantity = compound.Amount, groups = new List<string>(), discount = component.Price * compound.Amount - component.Cost, tags = new string[0] };
          items.Add(componentItem);
          foreach (IOrderModifierItem modifier in component.Modifiers.Where(a => a.Price > decimal.Zero))
          {
            ChequeItem modifierItem = new ChequeItem() { amount = modifier.Price * modifier.Amount, product = modifier.Product.Name, position = i++, quantity = modifier.Amount, groups = new List<string>(), discount = modifier.Price * modifier.Amount - modifier.ResultSum, tags = new string[0] };
            items.Add(modifierItem);
          }
        }
        // Common modifiers are listed after both components of the compound.
        foreach (IOrderModifierItem modifier in compound.CommonModifiers.Where(a => a.Price > decimal.Zero))
        {
          ChequeItem modifierItem = new ChequeItem() { amount = modifier.Price * modifier.Amount, product = modifier.Product.Name, position = i++, quantity = modifier.Amount, groups = new List<string>(), discount = modifier.Price * modifier.Amount - modifier.ResultSum, tags = new string[0] };
          items.Add(modifierItem);
        }
      }
      return items.ToArray();
    }

    private static string[] GetTags(
      IOrderProductItem p)
    {
      // Yields at most one tag, the category name, or an empty array when the product has no
      // category.
      return p.Product.Category == null ? new string[0] : new string[1]
      {
        p.Product.Category.Name
      };
    }

    private static List<string> GetGroups(
      IOrderProductItem p)
    {
      List<string> groups = new List<string>();
      // Climbs from the product's direct parent group through its ancestors until no parent is
      // returned, collecting names from innermost outward.
      IProductGroup group = PluginContext.Operations.TryGetParentByProduct(p.Product);
      if (group == null)
        return groups;
      do
      {
        groups.Add(group.Name);
        group = PluginContext.Operations.TryGetParentByProductGroup(group);
      }
      while (group != null);
      // Reversal puts the top-level group first, so the list reads from root down to the product's
      // own group.
      groups.Reverse();
      return groups;
    }
  }
}
