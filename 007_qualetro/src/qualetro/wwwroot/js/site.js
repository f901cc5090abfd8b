// Functions the page views call: alerts, modals, the loading overlay and the help pop-ups.

function displayAlert(message, type) {
    const alert = document.createElement('div');
    alert.className = `alert alert-${type} alert-dismissible fade show`;
    alert.setAttribute('role', 'alert');
    alert.textContent = message;
    const closeButton = document.createElement('button');
    closeButton.type = 'button';
    closeButton.className = 'btn-close';
    closeButton.setAttribute('data-bs-dismiss', 'alert');
    closeButton.setAttribute('aria-label', 'Close');
    alert.appendChild(closeButton);
    document.getElementById('alertContainer').appendChild(alert);
}

function displayInfoAlert(message) {
    displayAlert(message, 'success');
}

function displayErrorAlert(message) {
    displayAlert(message, 'danger');
}

// The message is kept in sessionStorage across the reload and shown when the page is back.
function displayInfoAlertAfterReload(message) {
    sessionStorage.setItem('infoAlertAfterReload', message);
    location.reload();
}

document.addEventListener('DOMContentLoaded', function () {
    const message = sessionStorage.getItem('infoAlertAfterReload');
    if (message) {
        sessionStorage.removeItem('infoAlertAfterReload');
        displayInfoAlert(message);
    }
});

function showInfoModal(message, title) {
    document.getElementById('infoModalTitle').textContent = title || 'Information';
    document.getElementById('infoModalBody').textContent = message;
    bootstrap.Modal.getOrCreateInstance(document.getElementById('infoModal')).show();
}

// onOk runs after OK, onCancel after Cancel or closing the dialog; either may be null.
function showConfirmModal(message, onOk, onCancel, title) {
    const modalElement = document.getElementById('confirmModal');
    document.getElementById('confirmModalTitle').textContent = title || 'Confirm';
    document.getElementById('confirmModalBody').textContent = message;
    let confirmed = false;
    document.getElementById('confirmModalOk').onclick = function () {
        confirmed = true;
        bootstrap.Modal.getInstance(modalElement).hide();
    };
    modalElement.addEventListener('hidden.bs.modal', function () {
        if (confirmed) {
            if (onOk) onOk();
        } else if (onCancel) {
            onCancel();
        }
    }, { once: true });
    bootstrap.Modal.getOrCreateInstance(modalElement).show();
}

function showLoading() {
    document.getElementById('loadingOverlay').style.display = 'flex';
}

function hideLoading() {
    document.getElementById('loadingOverlay').style.display = 'none';
}

// Loads the help page /auth/help/<name> into the help modal.
function showMiniHelpModal(name) {
    fetch(`/auth/help/${encodeURIComponent(name)}`)
        .then(response => response.ok ? response.text() : `<p>No help is available for ${name}.</p>`)
        .then(html => {
            document.getElementById('helpModalBody').innerHTML = html;
            bootstrap.Modal.getOrCreateInstance(document.getElementById('helpModal')).show();
        })
        .catch(error => {
            console.error('Error:', error);
            displayErrorAlert("An error occurred when loading help: " + error);
        });
}

// The help button: the page names its help in <span id="help-partial-name" data-partial="...">.
function showPageHelp() {
    showMiniHelpModal(document.getElementById('help-partial-name').dataset.partial);
}
