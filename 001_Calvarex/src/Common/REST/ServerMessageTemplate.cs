using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Calvarex.Common.Utilities;

namespace Calvarex.Common.REST
{
  /// <summary>
  /// Forms Message Template
  /// </summary>
  public class FormMessageTemplate
  {
    /// <summary>
    /// Unique identifier for the form template.
    /// </summary>
    /// <value>The identifier.</value>
    [JsonProperty ( "id" )]
    public uint? Id { get; set; }

    /// <summary>
    /// Name of the form.
    /// </summary>
    /// <value>The name.</value>
    [JsonProperty ( "name" )]
    public string Name { get; set; }

    /// <summary>
    /// Description of the form.
    /// </summary>
    /// <value>The description.</value>
    [JsonProperty ( "description" )]
    public string Description { get; set; }

    /// <summary>
    /// Unique identifier for the organization that owns the form.
    /// </summary>
    /// <value>The organization identifier.</value>
    [JsonProperty ( "organization_id" )]
    public ulong? OrganizationId { get; set; }

    /// <summary>
    /// Current Revision (JSON encoded FormMessageTemplateRevision)
    /// </summary>
    /// <value>The current revision.</value>
    [JsonProperty ( "current_revision" )]
    public FormMessageTemplateRevision CurrentRevision { get; set; }
  }

  /// <summary>
  /// FormMessageTemplateRevision
  /// </summary>
  public class FormMessageTemplateRevision
  {
    /// <summary>
    /// Unique identifier for this field.
    /// </summary>
    /// <value>The identifier.</value>
    [JsonProperty ( "id" )]
    public ulong? Id { get; set; }

    /// <summary>
    /// Revision number of this template revision.
    /// </summary>
    /// <value>The revision number.</value>
    [JsonProperty ( "revision_number" )]
    public ushort RevisionNumber { get; set; }

    /// <summary>
    /// Unique identifier for the FormMessageTemplate this revision belongs to.
    /// </summary>
    /// <value>The template identifier.</value>
    [JsonProperty ( "template_id" )]
    public int TemplateId { get; set; }

    /// <summary>
    /// Gets or sets the protocol version number.
    /// </summary>
    /// <value>The protocol version.</value>
    [JsonProperty ( "protocol_version_number" )]
    public int ProtocolVersionNumber { get; set; }

    /// <summary>
    /// Create time of this template revision
    /// </summary>
    /// <value>The created UTC.</value>
    [JsonProperty ( "created_utc" )]
    public long CreatedUTCTimestamp { get; set; }

    /// <summary>
    /// Ordered list of defined template fields
    /// </summary>
    /// <value>The fields.</value>
    [JsonProperty ( "fields" )]
    public List<FormMessageTemplateField> Fields { get; set; }

    /// <summary>
    /// Gets when this message was created UTC.
    /// </summary>
    /// <value>The created UTC.</value>
    [JsonIgnore]
    public DateTime CreatedUTC
    {
      get
      {
        // Converts the stored value with DateUtil; the conversion itself is done by DateUtil and
        // not in this class.
        return DateUtil.UnixTimeStampToDateTime ( CreatedUTCTimestamp );
      }
    }
  }

  /// <summary>
  /// FormMessageTemplateField
  /// </summary>
  public class FormMessageTemplateField
  {
    /// <summary>
    /// Type of Field
    /// </summary>
    public enum FieldTypeValue
    {
      Number = 1,
      DateTime = 2,
      Date = 3,
      Time = 4,
      CalvarexLong = 5,
      Checkbox = 6,
      Text = 7,
      AircraftName = 8,
      DeviceSerialNumber = 9,
      Dropdown = 10,
      Duration = 11,

      /// <summary>
      /// Returned by FieldType for any id the server sends that this list does not define.
      /// </summary>
      Unknown = -1
    }

    /// <summary>
    /// Unique identifier for this form field.
    /// </summary>
    /// <value>The identifier.</value>
    [JsonProperty ( "id" )]
    public ulong? Id { get; set; }

    /// <summary>
    /// Order of this form in a size ordered list.
    /// </summary>
    /// <value>The index number.</value>
    [JsonProperty ( "index_number" )]
    public int IndexNumber { get; set; }

    /// <summary>
    /// Pilot display name for this field.
    /// </summary>
    /// <value>The display name.</value>
    [JsonProperty ( "display_name" )]
    public string DisplayName { get; set; }

    /// <summary>
    /// Gets or sets the type of the field.
    /// </summary>
    /// <value>The type of the field.</value>
    [JsonProperty ( "field_type_id" )]
    public int FieldTypeId { get; set; }

    /// <summary>
    /// JSON document describing the type-specific default value of this field
    /// </summary>
    /// <value>The default value.</value>
    [JsonProperty ( "default_value_json" )]
    public string DefaultValueJson { get; set; }

    /// <summary>
    /// JSON document defining addition type-specific configuration for this field
    /// </summary>
    /// <value>The meta data.</value>
    [JsonProperty ( "field_metadata_json" )]
    public string MetaDataJson { get; set; }

    /// <summary>
    /// Max bytes needed to encode the contents of this field to send to the form service.
    /// </summary>
    /// <value>The max size bytes.</value>
    [JsonProperty ( "max_size_bytes" )]
    public int MaxSizeBytes { get; set; }

    /// <summary>
    /// FormMessageTemplateRevision this field belongs to
    /// </summary>
    /// <value>The template revision.</value>
    [JsonProperty ( "template_revision_id" )]
    public int TemplateRevisionId { get; set; }

    /// <summary>
    /// Gets parsed default value.
    /// JSON document describing the type-specific default value of this field
    /// </summary>
    /// <value>The default value.</value>
    [JsonIgnore]
    public JObject DefaultValue
    {
      get
      {
        // A value that is not valid JSON gives null instead of an exception. A null string makes
        // JObject.Parse throw an exception of a type not caught here, and that exception reaches
        // the caller.
        try
        {
          // A new JObject is parsed on every read, so changes made to it are not kept.
          return JObject.Parse(DefaultValueJson);
        }
        catch(JsonReaderException)
        {
          return null;
        }
      }
    }

    /// <summary>
    /// Gets parsed metadata value.
    /// </summary>
    /// <value>The meta data.</value>
    [JsonIgnore]
    public JObject MetaData
    {
      get
      {
        // Same rules as DefaultValue: malformed JSON gives null, and the object is parsed again on
        // every read.
        try
        {
          return JObject.Parse(MetaDataJson);
        }
        catch(JsonReaderException)
        {
          return null;
        }
      }
    }

    /// <summary>
    /// Gets Parsed version of field type.
    /// </summary>
    /// <value>The type of the field.</value>
    [JsonIgnore]
    public FieldTypeValue FieldType
    {
      get
      {
        // Checked first so an unknown id from the server maps to Unknown instead of an undefined
        // enum value.
        if(!Enum.IsDefined(typeof(FieldTypeValue), FieldTypeId))
        {
          return FieldTypeValue.Unknown;
        }

        return (FieldTypeValue)FieldTypeId;
      }
    }
  }
}
