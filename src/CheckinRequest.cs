using System;

namespace Resto.Front.Api.RalvoRio;


// Запрос на начало работы
public class CheckinRequest
{
    public string Value { get; set; } // code маркетинговой программы

    public string WaiterPin { get; set; } // данные официанта для идентификации
}

// Запрос на начало работы
public class LoyaltyCheckinRequest
{
    /// <summary>
    /// Property names are lowercase as written; with default JSON serialization each name becomes
    /// the key, so renaming one changes the payload.
    /// </summary>
    public string type { get; set; } // Тип поиска пользователя: phone, coupon, (card, ext_system, external_id, tag)

    public string identifier { get; set; } // код маркетинговой программы

    public Guid orderId { get; set; }

    /// <summary>
    /// Decimal keeps the order total exact in base ten.
    /// </summary>
    public decimal sum { get; set; }

    public string? sms_code { get; set; } // Код, полученный по sms

    public string? number { get; set; } // Код телефона

    public string? promocode { get; set; } // Промокод для корзины заказа

    public string? sale_channel { get; set; } // Тип заказа
}

public class TransportCheckinRequest
{
    public string phone { get; set; }

    public string card { get; set; } // карта
    
    public decimal redeemPoints  { get; set; }

    public string? promocode { get; set; } // Промокод для корзины заказа

    public string? sale_channel { get; set; } // Тип заказа
}
