{
    'name': 'GarnoTra e-Tax Invoice (Time Stamp)',
    'version': '{v}.0.1.0',
    'summary': 'e-Tax invoices (Time Stamp) printed from GarnoTra reports',
    'category': 'Accounting',
    'depends': ['garnotra_report'],
    'installable': True,
    'license': 'Other proprietary',
}
