/// <summary>
/// Maps a "computer" XML element to a plain object for XmlSerializer, with every child element read
/// and written as a raw string. Host, java, os and username sit in the nested computer namespace,
/// while the other elements take the root's namespace.
/// </summary>
[System.Xml.Serialization.XmlRootAttribute(ElementName = "computer", Namespace = "http://welnomex.com/lhss")]
public class VComputerScheme {

    /// <summary>
    /// Being a string rather than bool, any text in isactive round-trips without conversion.
    /// </summary>
    [System.Xml.Serialization.XmlElementAttribute(ElementName = "isactive")]
    public string Isactive {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElementAttribute(ElementName = "updated_by")]
    public string Updated_by {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElementAttribute(ElementName = "coupon")]
    public string Coupon {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElementAttribute(ElementName = "id")]
    public string Id {
        get;
        set;
    }

    /// <summary>
    /// An element in the wrong namespace is not matched, so the property stays null.
    /// </summary>
    [System.Xml.Serialization.XmlElementAttribute(ElementName = "host", Namespace = "http://welnomex.com/lhss/computer")]
    public string Host {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElementAttribute(ElementName = "java", Namespace = "http://welnomex.com/lhss/computer")]
    public string Java {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElementAttribute(ElementName = "os", Namespace = "http://welnomex.com/lhss/computer")]
    public string Os {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElementAttribute(ElementName = "username", Namespace = "http://welnomex.com/lhss/computer")]
    public string Username {
        get;
        set;
    }

    /// <summary>
    /// Kept as text, so the date format passes through unparsed.
    /// </summary>
    [System.Xml.Serialization.XmlElementAttribute(ElementName = "reservationDate")]
    public string ReservationDate {
        get;
        set;
    }

    [System.Xml.Serialization.XmlElementAttribute(ElementName = "status")]
    public string Status {
        get;
        set;
    }
}
