/*
 * Renders a page that lists locked-out IP addresses, with the table filled in the browser rather
 * than on the server. On page load, and again on every sort or page click, the script's loadData
 * fetches one page of records from the page's RetrieveAutoLockoutRecords handler. It then rebuilds
 * the rows, the pagination and the total count. The sort column and direction live in the shared
 * currentSort object, which sortBy changes, loadData sends and updateSortIndicators reads.
 * Deleting checked rows asks for confirmation first, then posts their record numbers as JSON to
 * the DeleteIpAddresses handler.
 */
#pragma warning disable 1591

using Microsoft.AspNetCore.Mvc;

namespace qualetro.Pages.auth
{
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/auth/AutoLockoutDb.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute()]
    #nullable restore
    internal sealed class Pages_auth_AutoLockoutDb : Microsoft.AspNetCore.Mvc.RazorPages.Page
    #nullable disable
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes its output in order: the title, the table shell, the help section and then the
        /// script; it awaits nothing.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Sets the Title entry on the ViewData dictionary, which is typed to
            // AutoLockoutDbModel.
            ViewData["Title"] = "Locked Out IP Addresses";

// The count starts at 0 and the tbody starts empty until loadData fills them. Each data-sort value
// is both the sortColumn sent to the server and the key updateSortIndicators looks up. The
// ipAddress header starts with the sort-down icon, matching the default descending sort on that
// column.
WriteLiteral("<div class=\"mb-3 border border-dark\">\r\n    <div class=\"m-4\">\r\n        <div>\r\n            Found <span class=\"text-primary\" id=\"totalRecords\">0</span> locked out addresses.\r\n        </" +
"div>\r\n        <table class=\"table table-striped table-hover table-sm\">\r\n            <thead>\r\n                <tr>" +
"\r\n                    <th>\r\n                        <input type=\"checkbox\" id=\"selectAll\" onclick=" +
"\"toggleSelectAll(this)\" />\r\n                    </th>\r\n                    <th data-sort=\"ipAdd" +
"ress\" onclick=\"sortBy(\'ipAddress\')\" style=\"cursor:pointer\">IP Address<i class=\"bi bi-sort-down ms-" +
"1\"></i></th>\r\n                    <th data-sort=\"lockExpires\" onclick=\"sortBy(\'lockExpires\')\" st" +
"yle=\"cursor:pointer\">Locked Out Until<i class=\"bi bi-arrow-down-up ms-1\"></i></th>\r\n             " +
"       <th>\r\n                        <button type=\"button\"\r\n                                c" +
"lass=\"btn btn-danger btn-sm rounded-circle d-flex align-items-center justify-content-center\"\r\n       " +
"                         style=\"width:2rem; height:");
            // The delete button only reads whichever row checkboxes are ticked; lockedOutList and
            // pagination are the containers loadData overwrites on each load.
            WriteLiteral(@"2rem; padding:0;""
                                title=""Delete selected IP addresses""
                                onclick=""deleteIpAddresses()"">
                            <i class=""bi bi-dash"" style=""font-size:1rem;""></i>
                        </button>
                    </th>
                </tr>
            </thead>
            <tbody id=""lockedOutList"">
            </tbody>
        </table>
    </div>
    <div id=""pagination"">
    </div>
</div>
");
   // The HelpPartial section holds only a marker span whose data-partial attribute carries the
   // name AutoLockoutDbHelp.
   DefineSection("HelpPartial", async () => {
WriteLiteral("\r\n    <span id=\"help-partial-name\" data-partial=\"AutoLockoutDbHelp\"></span>\r\n");
   });
// sortBy flips the direction when the same column is clicked again, and starts a newly chosen
// column ascending; either way it reloads from page 1. Empty results produce one row spanning all
// four columns. Each row checkbox carries the record's recNo, which is what deletion sends.
// Pagination links appear only when totalPages exceeds 1. For example, with totalPages 3 and page
// 2 there are three links and the second is marked active.
WriteLiteral(@"<script>
    let currentSort = { column: 'ipAddress', direction: 'desc' };

    function sortBy(column) {
        if (currentSort.column === column) {
            currentSort.direction = currentSort.direction === 'asc' ? 'desc' : 'asc';
        } else {
            currentSort.column = column;
            currentSort.direction = 'asc';
        }
        loadData(1);
    }

    document.addEventListener('DOMContentLoaded', function() {
        loadData(1);
    });

    function generateTableRows(pageRecords, page) {
        let html='';
        if (pageRecords.length === 0) {
            html = `<tr><td colspan=""4"" class=""text-center"">There are no locked out addresses</td></tr>`;
            return html;
            }
        pageRecords.forEach(record => {
            html += `<tr>
                        <td><input type=""checkbox"" class=""row-checkbox"" value=""${record.recNo}"" /></td>
                        <td>${record.ipAddress}</td>
                        <td>${record.fLockExpires}</td>
                        <td></td>
                    </tr>`;
            });
        return html;
    }

    function generatePagination(result, page = 1)
    {
        let html = '';
        if (result.totalPages > 1)
        {
            html += '<nav><ul class=""pagination justify-content-left flex-wrap pt-2"">';
            for (let i = 1; i <= result.totalPages; i++) {
                html += `<li class=""page-item${i === page ? ' active' : ''}"">
                                    <a class=""page-link"" href=""#"" onclick=""loadData(${i}); return false;"">${i}</a>
                            </li>`;
            }
            html += '</ul></nav>';
        }
        return html;
    }

    function loadData(page) {
        fetch(`");
#nullable restore
       // Builds the URL of this page's RetrieveAutoLockoutRecords handler. The text appended next
       // begins with &, so it extends that URL's existing query string with page, sortColumn and
       // sortDirection.
       Write(Url.Page("/auth/AutoLockoutDb", "RetrieveAutoLockoutRecords"));

#nullable disable
// A success response replaces the rows, the pagination and the count, then refreshes the icons. A
// response with success false shows its message in a modal, and network or JSON errors go to the
// catch. updateSortIndicators first resets every sortable header to the neutral icon, then marks
// only the active column up or down. The collected checkbox values are strings. The confirm text
// pluralises on count, so 1 gives "address" and 3 gives "addresses". doDeleteIpAddresses runs only
// from the confirm callback and posts those values as a recNos array.
WriteLiteral(@"&page=${page}&sortColumn=${currentSort.column}&sortDirection=${currentSort.direction}`, {
            method: 'GET'
        })
        .then(response => response.json())
        .then(data => {
            if (data.success) {
                document.getElementById('lockedOutList').innerHTML = generateTableRows(data.pageRecords, page);
                document.getElementById('pagination').innerHTML = generatePagination(data, page);
                document.getElementById('totalRecords').textContent = data.totalRecords;
                updateSortIndicators();
            } else {
                showInfoModal(`Failed to load auto lockout records. ${data.message}`, 'Error');
            }
        })
        .catch(error => {
            console.error('Error:', error);
            showInfoModal(""An error occurred when loading auto lockout records: "" + error, 'Error');
        });
    }
    function updateSortIndicators() {
        document.querySelectorAll('th[data-sort]').forEach(th => {
            const icon = th.querySelector('i');
            if (icon) {
                icon.className = 'bi bi-arrow-down-up ms-1';
            }
        });
        const activeTh = document.querySelector(`th[data-sort=""${currentSort.column}""]`);
        if (activeTh) {
            const icon = activeTh.querySelector('i');
            if (icon) {
                icon.className = currentSort.direction === 'asc' ? 'bi bi-sort-up ms-1' : 'bi bi-sort-down ms-1';
            }
        }
    }
    function toggleSelectAll(selectAllCheckbox) {
        const checkboxes = document.querySelectorAll('.row-checkbox');
        checkboxes.forEach((checkbox) => {
            checkbox.checked = selectAllCheckbox.checked;
        });
    }
    function deleteIpAddresses() {
        // Collect selected RecNo values
        const selected = Array.from(document.querySelectorAll('.row-checkbox:checked'))
            .map(cb => cb.value);

        if (selected.length === 0) {
            showInfoModal(""Please select at least one IP address to delete."", ""Error"");
            return;
        }

        showConfirmModal(
            `Are you sure you want to delete ${selected.length} selected IP address${selected.length === 1 ? '' : 'es'}?`,
            function () {
                doDeleteIpAddresses(selected);
            },
            null, ""Delete Selected IPs""
        );
    }

    function doDeleteIpAddresses(recNos) {
        fetch(`/auth/AutoLockoutDb?Handler=DeleteIpAddresses`, {
            method: ""POST"",
            headers: {
                ""Content-Type"": ""application/json""
            },
            body: JSON.stringify({ recNos: recNos })
        })
        .then(response => response.json())
        .then(data => {
            if (data.success) {
                displayInfoAlertAfterReload(""Selected IP addresses have been deleted successfully."");
            } else {
                displayErrorAlert(""Failed to delete selected IP addresses. "" + data.message);
            }
        })
        .catch(error => {
            console.error('Error:', error);
            displayErrorAlert(""An error occurred while deleting IP addresses: "" + error);
        });
    }
</script>

");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Null, empty or whitespace input returns an empty string before NormalizeIp is called.
        /// Otherwise the normalized value is trimmed, and a null result from NormalizeIp also
        /// becomes an empty string.
        /// </summary>
        public string CleanUpIPAddress(string ipAddress)
        {   
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                return string.Empty;
            }
            ipAddress = qualetro.net.IpUtils.NormalizeIp(ipAddress);
            return ipAddress?.Trim() ?? string.Empty;
        }
        /// <summary>
        /// These RazorInject properties are assigned when the page is activated; until then they
        /// hold the default! placeholder.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<AutoLockoutDbModel> Html { get; private set; } = default!;
        /// <summary>
        /// Casts the context's ViewData to the dictionary typed to AutoLockoutDbModel, and gives
        /// null when PageContext is null.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<AutoLockoutDbModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<AutoLockoutDbModel>)PageContext?.ViewData;
        /// <summary>
        /// Reads Model through ViewData, so it depends on PageContext being set.
        /// </summary>
        public AutoLockoutDbModel Model => ViewData.Model;
    }
}
#pragma warning restore 1591
