namespace GallaTor.Domain.Entities;

/// <summary>
/// Un attribut permettant de déclarer les propriétés d'une classe qui ne sont pas des colonnes de table de base de données mais qui sont associées statiquement dans le domaine.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class FieldIgnoredAttribute : Attribute;
