/*
 * Date fields a filter can use, valued 0 to 3; DueDate is the default.
 */
namespace Ralvira.Data
{
    public enum DateFilteringMode
    {
        DueDate,
        InvoiceDate,
        CreatedDate,
        ProcessingDate
    }
}
