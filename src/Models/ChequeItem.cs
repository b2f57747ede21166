using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Resto.Front.Api.RalvoRio.Models
{
    /// <summary>
    /// Айтем чека
    /// </summary>
    public class ChequeItem
    {
        /// <summary>
        /// id в локальной базе продукта
        /// </summary>
        [JsonIgnore]
        public Guid id { get; set; }

        /// <summary>
        /// сумма скидки на позицию
        /// </summary>
        public decimal discount { get; set; }

        /// <summary>
        /// сумма по позиции со скидкой
        /// </summary>
        public decimal amount { get; set; }

        /// <summary>
        /// название продукта
        /// </summary>
        public string product { get; set; }

        /// <summary>
        /// позиция в чеке начиная с 1
        /// </summary>
        public int position { get; set; }

        /// <summary>
        /// количество позиций
        /// </summary>
        public decimal quantity { get; set; }

        /// <summary>
        /// категории, в которые входят блюда. название не совпадает с вызываемыми в api категориями.
        /// тут это подгруппа. может быть несколько подгрупп.
        /// </summary>
        public List<string> groups { get; set; }

        /// <summary>
        /// атрибуты блюда, включая фасовку
        /// </summary>
        public string[] tags { get; set; }

        /// <summary>
        /// id позиции в системе (таргет-код)
        /// </summary>
        public string external_item_id { get; set; }

        /// <summary>
        /// услуга ли это?
        /// </summary>
        public bool isService { get; set; }

        /// <summary>
        /// время открытия счета. Важно - это локальное время на устройстве, разница будет в TimeZone.
        /// При необходимости нужно конвертировать в UTC.
        /// </summary>
        public TimeSpan time { get; set; }

        /// <summary>
        /// розничная себестоимость (сумма себестоимости проводок по блюду)
        /// </summary>
        public decimal net_cost { get; set; }
    }
}
